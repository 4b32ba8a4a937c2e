/*
 * Checks that PromptManager puts the right sprite into each Image's overrideSprite. The sprite
 * depends on the device style, on which parent the Image sits under, and on the confirm and cancel
 * swap. Show forces the style through HybridInput.ForcedStyleOverride and sets the swap. It then
 * requests an immediate refresh before calling UpdatePrompts, so each check reads the result of a
 * pass run with the new settings.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SyleNia.Runtime.Tests
{
    /// <summary>
    /// PromptManager over console-art Images in a menu panel and in the HUD. The drawn sprites are
    /// told apart by name, since their pixels depend on glyphs that are not drawn here.
    /// </summary>
    public class PromptTests
    {
        [Fact]
        public void PromptsFollowStyleContextAndSwap()
        {
            Fresh.Start();
            var menu = new GameObject("Panel_Menu");
            var hud = new GameObject("Hud");
            // The same Btn_Cross art resolves to Enter under Panel_Menu but to Mouse0 under Hud.
            // CrossIcon is the exception and shows Enter even in the HUD.
            Image menuCross = Add("Confirm", "Btn_Cross", menu);
            Image menuCircle = Add("Back", "Btn_Sphere", menu);
            Image hudCross = Add("Attack", "Btn_Cross", hud);
            Image close = Add("CrossIcon", "Btn_Cross", hud);

            // Keyboard sprites ignore the swap even though it is on here: Cross stays Enter and
            // Circle stays Escape.
            Show(PromptDeviceStyle.KeyboardMouse, true);
            Assert.Equal("LannovikPrompt_kbm_ENT_1x1", menuCross.overrideSprite.name);
            Assert.Equal("LannovikPrompt_kbm_ESC_1x1", menuCircle.overrideSprite.name);
            Assert.Equal("LannovikPrompt_mouse_Mouse0_1x1", hudCross.overrideSprite.name);
            Assert.Equal("LannovikPrompt_kbm_ENT_1x1", close.overrideSprite.name);

            // On Xbox the swap trades A and B on menu prompts only; hudCross keeps A. StartsWith
            // is used because only the prefix of these names is checked.
            Show(PromptDeviceStyle.Xbox, false);
            Assert.StartsWith("LannovikPrompt_xbox_face_A", menuCross.overrideSprite.name);
            Show(PromptDeviceStyle.Xbox, true);
            Assert.StartsWith("LannovikPrompt_xbox_face_B", menuCross.overrideSprite.name);
            Assert.StartsWith("LannovikPrompt_xbox_face_A", menuCircle.overrideSprite.name);
            Assert.StartsWith("LannovikPrompt_xbox_face_A", hudCross.overrideSprite.name);

            // Switch shows Cross as its B button in the HUD. With the swap, the menu Cross shows
            // A.
            Show(PromptDeviceStyle.Switch, true);
            Assert.Equal("LannovikPrompt_switch_face_A", menuCross.overrideSprite.name);
            Assert.Equal("LannovikPrompt_switch_face_B", hudCross.overrideSprite.name);

            // PlayStation shows the Images' own art, and with the swap borrows the other one's.
            Show(PromptDeviceStyle.PlayStation, false);
            Assert.Equal("Btn_Cross", menuCross.overrideSprite.name);
            Show(PromptDeviceStyle.PlayStation, true);
            Assert.Equal("Btn_Sphere", menuCross.overrideSprite.name);
            Assert.Equal("Btn_Cross", menuCircle.overrideSprite.name);
            Assert.Equal("Btn_Cross", hudCross.overrideSprite.name);
        }

        private static Image Add(string name, string sprite, GameObject parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            Image image = go.AddComponent<Image>();
            // A sprite without a texture is enough here, because the checks compare sprite names
            // only.
            image.sprite = Sprite.Create(null, default(Rect), default(Vector2), 100f);
            image.sprite.name = sprite;
            return image;
        }

        private static void Show(PromptDeviceStyle style, bool swap)
        {
            HybridInput.ForcedStyleOverride = style;
            RecompConfig.SwapConfirmCancel = swap;
            PromptManager.RequestImmediateRefresh();
            PromptManager.UpdatePrompts();
        }
    }
}
