// Stand-in for Unity's textures, sprites, fonts, resources and UI layout types
// (Texture2D, Sprite, Font, Resources, CanvasGroup, CanvasRenderer, RectTransform,
// RectTransformUtility). Nothing is drawn: the objects hold what the plug-in sets.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds texture, sprite, font and UI layout values for the code that sets them, and draws
    /// nothing. RectTransform works out screen rectangles by recursing through its RectTransform
    /// parents; for a root, the parent rectangle is the screen size. RectTransformUtility's point
    /// tests build on those screen results.
    /// </summary>
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        /// <summary>
        /// The format and mip chain flag are ignored in this stub, whereas Unity creates the
        /// texture in that format and with mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        private void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color32[newWidth * newHeight];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, _pixels.Length); i++)
            {
                _pixels[i] = colors[i];
            }
        }

        /// <summary>
        /// Apply does nothing in this stub, whereas Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Reads a PNG's size from its IHDR chunk; pixels are not decoded. False when the data is no PNG.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        /// <summary>
        /// Unity also decodes JPG data and fills in the pixels. This stub returns false for JPG and
        /// leaves the resized pixels blank.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24)
            {
                return false;
            }

            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }

            int ReadInt(int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            Resize(ReadInt(16), ReadInt(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));

        /// <summary>
        /// Pixels per unit, extrude and mesh type are dropped in this stub, while Unity builds the
        /// sprite with them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }

            return new Sprite { texture = texture, rect = rect, pivot = pivot, border = border };
        }
    }

    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    public static class Resources
    {
        /// <summary>The engine's built-in fonts are the one built-in resource the plug-in asks for.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
            {
                return (T)(Object)new Font(System.IO.Path.GetFileNameWithoutExtension(path));
            }

            return null;
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class CanvasGroup : Component
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>
    /// Anchors, pivot, size and anchored position as the plug-in sets them. The screen rectangle
    /// is worked out from the anchors within the parent (for a root, the screen) and the scales above.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 offsetMax = this.offsetMax;
                SetOffsets(value, offsetMax);
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 offsetMin = this.offsetMin;
                SetOffsets(offsetMin, value);
            }
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }

        /// <summary>The local rectangle, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect parentRect = ParentRect();
                float width = (anchorMax.x - anchorMin.x) * parentRect.width + sizeDelta.x;
                float height = (anchorMax.y - anchorMin.y) * parentRect.height + sizeDelta.y;
                return new Rect(-width * pivot.x, -height * pivot.y, width, height);
            }
        }

        /// <summary>Screen pixels per local unit: the own scale times every RectTransform parent's.</summary>
        internal float ScreenScale => localScale.x * (parent is RectTransform rectParent ? rectParent.ScreenScale : 1f);

        /// <summary>The pivot on screen (origin bottom left): placed in the parent's rectangle, then through the parent's scale.</summary>
        internal Vector2 ScreenPivot
        {
            get
            {
                Rect parentRect = ParentRect();
                float localX = parentRect.x + parentRect.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
                float localY = parentRect.y + parentRect.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
                if (parent is RectTransform rectParent)
                {
                    Vector2 parentPivot = rectParent.ScreenPivot;
                    float parentScale = rectParent.ScreenScale;
                    return new Vector2(parentPivot.x + localX * parentScale, parentPivot.y + localY * parentScale);
                }

                return new Vector2(localX, localY);
            }
        }

        /// <summary>The rectangle on screen (origin bottom left).</summary>
        internal Rect ScreenRect
        {
            get
            {
                Vector2 screenPivot = ScreenPivot;
                float scale = ScreenScale;
                Rect local = rect;
                return new Rect(screenPivot.x + local.x * scale, screenPivot.y + local.y * scale, local.width * scale, local.height * scale);
            }
        }

        /// <summary>The parent's local rectangle (relative to its pivot); the whole screen for a root.</summary>
        private Rect ParentRect() =>
            parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, Screen.width, Screen.height);
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect != null && rect.ScreenRect.Contains(screenPoint);

        /// <summary>
        /// The camera is ignored in this stub. Unity uses it to map the point for canvases that are
        /// not in screen-space overlay mode.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            RectangleContainsScreenPoint(rect, screenPoint);

        /// <summary>The screen point in the rectangle's local space (relative to its pivot).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }

            Vector2 screenPivot = rect.ScreenPivot;
            float scale = rect.ScreenScale == 0f ? 1f : rect.ScreenScale;
            localPoint = new Vector2((screenPoint.x - screenPivot.x) / scale, (screenPoint.y - screenPivot.y) / scale);
            return true;
        }
    }

    public class Camera : Behaviour
    {
    }
}
