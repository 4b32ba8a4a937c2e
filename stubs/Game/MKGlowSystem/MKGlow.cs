// Stand-in for the game's bloom effect (MKGlowSystem.MKGlow): the two messages that the patcher
// rewrites. Nothing is rendered here, so the glow passes are a plain copy of the frame.
using UnityEngine;

namespace MKGlowSystem
{
    public class MKGlow : MonoBehaviour
    {
        private void OnEnable()
        {
            // Shows in the console that the bloom runs; the patched game turns it off here instead.
            Debug.Log("MKGlow: bloom on");
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // The glow is drawn only while the effect is on; the stand-in's glow pass is the copy.
            if (enabled)
            {
                Graphics.Blit(source, destination);
            }
        }
    }
}
