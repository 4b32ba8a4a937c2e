// Stand-in for Unity's engine (UnityEngine.UI): a UI Image that only holds its sprites, since
// nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        private Sprite m_OverrideSprite;

        public Sprite sprite { get; set; }

        /// <summary>
        /// As in Unity, the getter returns the sprite shown: the override when one is set (and not
        /// destroyed), else the Image's own sprite.
        /// </summary>
        public Sprite overrideSprite
        {
            get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; }
            set { m_OverrideSprite = value; }
        }
    }
}
