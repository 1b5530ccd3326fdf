using System.Windows.Controls;

namespace ResonanceCloudBridge.CustomControls
{
    /// <summary>
    /// The ear-side toggle: each click flips Status (true means the left ear) and shows the side
    /// before Click reaches its handler.
    /// </summary>
    public class ToggleButton : Button
    {
        public bool Status { get; set; }

        public ToggleButton()
        {
            Refresh();
        }

        /// <summary>
        /// Shows the side that Status holds; call it after setting Status in code.
        /// </summary>
        public void Refresh()
        {
            Content = Status ? "Left ear" : "Right ear";
        }

        protected override void OnClick()
        {
            Status = !Status;
            Refresh();
            base.OnClick();
        }
    }
}
