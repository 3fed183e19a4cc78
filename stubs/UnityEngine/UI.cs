// Stand-in for Unity's UI and video components, which are not rebuilt here: the members the launcher's scripts call.
namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    public class Button : Component
    {
    }

    public class Image : Component
    {
        public Sprite sprite;
    }

    public class Slider : Component
    {
        /// <summary>
        /// Unlike Unity's Slider, this value is not clamped to a minimum and maximum.
        /// </summary>
        public float value;
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Component
    {
        public string url;
        public RenderTexture targetTexture;
    }
}
