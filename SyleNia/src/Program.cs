using System.Globalization;

namespace SyleNia;

/// <summary>
/// The patcher's start: `SyleNia &lt;build folder&gt; &lt;class package&gt;` patches a Windows build of
/// the game so that it loads SyleNia.Runtime.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: SyleNia <build folder> <class package>");
            return 1;
        }

        string buildDir = args[0];
        // The same data folder that AssetsPatcher patches.
        string managedDir = Path.Combine(buildDir, "LannovikPlayer_Data", "Managed");
        try
        {
            AssetsPatcher.PatchAllSerializedAssets(buildDir, args[1], (fraction, message) =>
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1}", fraction, message)));
            AssemblyPatcher.PatchGameAssemblies(managedDir);
            // The patched Assembly-CSharp references the runtime, and nothing else puts it there.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SyleNia.Runtime.dll"),
                Path.Combine(managedDir, "SyleNia.Runtime.dll"), true);
            Console.WriteLine("Patched " + buildDir);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Patch failed: " + e.Message);
            return 1;
        }
    }
}
