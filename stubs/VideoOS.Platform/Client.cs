// Stand-in for the Smart Client's viewer API (namespace VideoOS.Platform.Client): only the members
// the plug-ins call. It renders nothing: a viewer keeps the overlays it is given in memory.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace VideoOS.Platform.Client
{
    public enum ThemeType { Dark, Light }

    public class Theme
    {
        public ThemeType ThemeType { get; set; }
    }

    public class ClientControl
    {
        public delegate void NewImageViewerControlHandler(ImageViewerAddOn imageViewerAddOn);

        public static ClientControl Instance { get; } = new ClientControl();

        public event NewImageViewerControlHandler NewImageViewerControlEvent;

        public Theme Theme { get; } = new Theme();

        /// <summary>
        /// The stand-in has no UI thread of its own: the action runs before this returns.
        /// </summary>
        public void CallOnUiThread(Action action)
        {
            action();
        }
    }

    public class PassRequestEventArgs : EventArgs
    {
    }

    public class RecordedImageReceivedEventArgs : EventArgs
    {
        public DateTime DateTime { get; set; }
    }

    public delegate void PassRequestEventHandler(object sender, PassRequestEventArgs e);

    public class ActiveElementsOverlayRenderParameters
    {
        public bool FollowDigitalZoom { get; set; }
        public int ZOrder { get; set; }
        public bool ShowAlways { get; set; }
    }

    public class ImageViewerAddOn
    {
        private readonly Dictionary<Guid, List<FrameworkElement>> _activeElements = new Dictionary<Guid, List<FrameworkElement>>();
        private readonly Dictionary<int, Bitmap> _overlays = new Dictionary<int, Bitmap>();

        public FQID CameraFQID { get; set; }
        public string CameraName { get; set; }
        public System.Drawing.Size PaintSize { get; set; }

        public event EventHandler PropertyChangedEvent;
        public event EventHandler CloseEvent;
        public event EventHandler<RecordedImageReceivedEventArgs> RecordedImageReceivedEvent;
        public event PassRequestEventHandler StartLiveEvent;
        public event PassRequestEventHandler StopLiveEvent;

        public Guid ActiveElementsOverlayAdd(IEnumerable<FrameworkElement> elements, ActiveElementsOverlayRenderParameters renderParameters)
        {
            Guid id = Guid.NewGuid();
            _activeElements[id] = new List<FrameworkElement>(elements);
            return id;
        }

        public void ActiveElementsOverlayUpdate(Guid id, IEnumerable<FrameworkElement> elements, ActiveElementsOverlayRenderParameters renderParameters = null)
        {
            _activeElements[id] = new List<FrameworkElement>(elements);
        }

        public void ActiveElementsOverlayRemove(Guid id)
        {
            _activeElements.Remove(id);
        }

        public void SetOverlay(Bitmap bitmap, int overlayId, bool visible, bool scaleToFit, bool keepAspectRatio, double scale, DockStyle verticalDock, DockStyle horizontalDock, int offsetX, int offsetY)
        {
            _overlays[overlayId] = new Bitmap(bitmap);
        }

        public void ClearOverlay(int overlayId)
        {
            _overlays.Remove(overlayId);
        }
    }
}

namespace VideoOS.Platform.Client
{
    /// <summary>
    /// A button kind on the view item's toolbar; the host makes one instance for each view item.
    /// </summary>
    public abstract class ViewItemToolbarPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance();
    }

    /// <summary>
    /// One button on one view item's toolbar: the host shows Title and Icon, calls Init with the
    /// view item's camera, Activate on a click and Close when the view item goes.
    /// </summary>
    public abstract class ViewItemToolbarPluginInstance
    {
        public string Title { get; protected set; }
        public Bitmap Icon { get; protected set; }
        public bool Enabled { get; protected set; } = true;
        public bool Visible { get; protected set; } = true;

        public abstract void Init(FQID cameraFQID);
        public abstract void Activate();
        public abstract void Close();
    }
}
