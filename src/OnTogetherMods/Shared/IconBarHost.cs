using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// Hands its OnGUI pass to the icon bar, and tells the bar when it's gone.
    /// </summary>
    internal sealed class IconBarHost : MonoBehaviour
    {
        /// <summary>
        /// OnGUI can run several times a frame, once per IMGUI event.
        /// </summary>
        private void OnGUI() => IconBar.HostGUI(gameObject);
        private void OnDestroy() => IconBar.HostDestroyed();
    }
}
