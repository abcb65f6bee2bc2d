using UnityEngine;
using UnityEngine.UI;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// Stops a click on one of our windows reaching the game underneath it.
    ///
    /// Our windows are drawn with IMGUI, which the game's UI raycasts don't see.
    /// This is an invisible canvas the same size as the window that sits on top
    /// of the game: it's the thing a click actually lands on.
    /// </summary>
    internal sealed class ClickBlocker
    {
        /// <summary>The highest order a canvas takes, so the blocker sits above
        /// the game's own canvases.</summary>
        private const int SortingOrder = short.MaxValue;

        private readonly GameObject _root;
        private readonly RectTransform _area;

        public ClickBlocker(string name)
        {
            _root = new GameObject(name);
            // Outlives scene loads; it goes only through Destroy.
            Object.DontDestroyOnLoad(_root);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;

            // The raycaster is what makes a canvas take clicks; without it the
            // area below is just a picture.
            _root.AddComponent<GraphicRaycaster>();

            GameObject areaObject = new GameObject("Area", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            areaObject.transform.SetParent(_root.transform, false);
            // Nothing should be drawn by this - IMGUI does that, and a filled-in
            // rectangle would just cover the rows of the window.
            areaObject.GetComponent<Image>().color = Color.clear;

            _area = (RectTransform)areaObject.transform;
            // Anchors and pivot at the bottom-left make anchoredPosition a pixel offset from the
            // screen's bottom-left corner.
            _area.anchorMin = Vector2.zero;
            _area.anchorMax = Vector2.zero;
            _area.pivot = Vector2.zero;

            // Hidden until Update is called with shown set.
            _root.SetActive(false);
        }

        /// <summary>Sizes the blocker to the window's IMGUI frame while it's open.
        ///
        /// IMGUI draws from the top-left, canvases from the bottom-left - the
        /// height has to be turned round or the blocker sits where the mirror
        /// image of the window is.</summary>
        public void Update(bool shown, Rect screenRect)
        {
            if (_root == null) return;

            if (shown)
            {
                // With Screen.height 1080 and a window spanning y 100 to 300, the blocker's bottom
                // sits 780 pixels up.
                _area.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
                _area.sizeDelta = screenRect.size;
            }

            // SetActive is called only when the state changes.
            if (_root.activeSelf != shown) _root.SetActive(shown);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        /// <summary>Whether the mouse is over the window's own area. For ignoring
        /// wheel scrolling over these windows, on top of the clicks this class
        /// already keeps off the game.</summary>
        public static bool MouseIn(Rect screenRect)
        {
            Vector3 pointer = Input.mousePosition;
            // Input.mousePosition counts from the bottom-left, so y is turned round to match the
            // IMGUI rect.
            return screenRect.Contains(new Vector2(pointer.x, Screen.height - pointer.y));
        }
    }
}
