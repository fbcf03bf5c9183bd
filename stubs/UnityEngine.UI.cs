// Stand-in for Unity's UI module (UnityEngine.UI): an Image and a CanvasScaler, drawn by nothing.
namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        // A UI object's transform is a RectTransform, as in Unity.
        internal override void Added()
        {
            if (transform is RectTransform) return;
            var rt = new RectTransform { gameObject = gameObject };
            transform.CopyTo(rt);
            gameObject.Components[gameObject.Components.IndexOf(transform)] = rt;
            gameObject.transform = rt;
        }
    }

    public class CanvasScaler : Component { }
}
