namespace SyleNia.Runtime
{
    /// <summary>
    /// The prompt mode chosen in settings.ini or with F10. F10 steps with % 5, so these five values
    /// and no more, with Auto first as the default.
    /// </summary>
    public enum PromptModeSetting
    {
        Auto = 0,
        KeyboardMouse = 1,
        Xbox = 2,
        PlayStation = 3,
        Switch = 4
    }

    /// <summary>
    /// The art a prompt shows. No value is below 0, so PromptManager can use -1 for "no style
    /// applied yet".
    /// </summary>
    public enum PromptDeviceStyle
    {
        KeyboardMouse = 0,
        Xbox = 1,
        PlayStation = 2,
        Switch = 3
    }

    /// <summary>
    /// The console button that a prompt sprite stands for, as PromptManager classifies it.
    /// </summary>
    public enum PromptSlotType
    {
        None = 0,
        Cross,
        Sphere,
        Square,
        Triangle,
        L1,
        L1White,
        R1,
        L2,
        R2,
        Options
    }
}
