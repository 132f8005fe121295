/*
 * Runs as a Smart Client background plugin that ties each image viewer to a per-camera object
 * holding live and playback metadata sources, then paints decoded analytics onto that viewer's
 * active-elements overlay. Init registers receivers for workspace mode, theme and playback
 * messages and hooks NewImageViewerControlEvent. Each new viewer gets its events registered, a
 * camera object, metadata sources when the plugin is enabled, and an empty overlay layer. Live
 * packets and recorded frames both pass through analyzeMetadataStream, which feeds the decoder,
 * updates toolbar messages and camera configuration, and hands over to processMetadataStream and
 * DrawOverlay for drawing on the UI thread. Static helpers post driver commands to cameras and
 * maintain a shared capability table that parseResponse fills from XML replies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Windows;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Threading;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using VideoOS.ConfigurationAPI;
using System.Reflection;
using System.Globalization;
using FenmeFen.Client;
using System.Windows.Forms;
using ipp_dotnet__vcd_decoder;
using Ixdalin_MIP_Plugins;
using FenmeFen.Logger;
using FenmeFen.Properties;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Message = VideoOS.Platform.Messaging.Message;
using Path = System.Windows.Shapes.Path;

namespace FenmeFen.Background
{
    partial class BIT_Background : BackgroundPlugin
    {
        /// <summary>
        /// Set to the running plugin in Init. Static members reach the per-instance tables through
        /// it, and addorupdateCapa does nothing while it is still null.
        /// </summary>
        public static BIT_Background Instance;
        /// <summary>
        /// Canvas position of the first counter label. CreateTextShape moves each following label
        /// down from this point and keeps the same left edge.
        /// </summary>
        private readonly double _placementX = 20;
        private readonly double _placementY = 20;
        /// <summary>
        /// Workspace mode as last recorded by ApplicationModeChangedMessage. EnableToolBar, and the
        /// DisableToolBar overload that takes a tracker mode, send messages only in the modes they
        /// test, so nothing goes out while it is NOT_KNOWN. It is volatile because message handlers
        /// write it while metadata and timer callbacks read it.
        /// </summary>
        private volatile ImageViewerAddonState _imageViewerAddonState = ImageViewerAddonState.NOT_KNOWN;
        /// <summary>
        /// Theme type name as text. Init and ThemeChangedIndicationHandler compare it with "Light"
        /// and "Dark" to choose which message to broadcast.
        /// </summary>
        public static string _currentTheme = "";
        /// <summary>
        /// Last playback direction reported by PlayModeChangeHandler. Any command other than play
        /// forward or play reverse stores OTHER.
        /// </summary>
        private volatile PlaybackIndication _playbackIndication = PlaybackIndication.OTHER;
        /// <summary>
        /// Camera of the viewer most recently set up. setupMetadata creates a table entry only when
        /// a viewer's camera differs from this value. Mode changes and stop-live reset it to null,
        /// so the next setup treats any camera as new.
        /// </summary>
        private FQID _currentSelectedCamera = null;
        /// <summary>
        /// One camera object per viewer, holding its metadata sources, decoder, counters and
        /// reusable shapes. Entries are added by setupMetadata, the property-changed handler and
        /// installMetadataSource. They are removed and closed when a viewer closes or when the
        /// workspace mode becomes unknown. Several methods also lock on the dictionary itself, so
        /// that a walk over it and a removal do not overlap.
        /// </summary>
        private ConcurrentDictionary<ImageViewerAddOn, BIT_CameraObj> _cameraInfoLookUptable = new ConcurrentDictionary<ImageViewerAddOn, BIT_CameraObj>();
        /// <summary>
        /// Maps each viewer to the id of its active-elements overlay layer. DrawOverlay,
        /// ClearCurrentOverlay and clearOverlaysfromAddons touch the layer only when an id is
        /// stored here.
        /// </summary>
        private ConcurrentDictionary<ImageViewerAddOn, Guid> _OverlayLookupUptable = new ConcurrentDictionary<ImageViewerAddOn, Guid>();
        /// <summary>
        /// Every viewer announced by NewImageViewerControlEvent, kept until it closes. It is a
        /// plain List, so adds and removes take a lock on it. InstallActiveElementOverlay and
        /// clearOverlaysfromAddons walk it.
        /// </summary>
        private List<ImageViewerAddOn> _activeImageViewerAddOns = new List<ImageViewerAddOn>();
        /// <summary>
        /// Shared builder for the driver command strings that the static helpers post. Each command
        /// is looked up by a name such as "SET.AUTO" and built with an empty argument.
        /// </summary>
        private static RcpCommand _RcpCommand = new RcpCommand();
        /// <summary>
        /// Capability record per camera, public and static, so it can be reached without Instance.
        /// Readers get the stored object itself. setObjetsOnFQID, setObjetsPropOnFQID and
        /// parseResponse change that object in place, and addorupdateCapa only inserts cameras that
        /// have no record yet.
        /// </summary>
        public static ConcurrentDictionary<FQID, BCA_Definition.ToolBarMessageData> _cameraCapaLookUptable = new ConcurrentDictionary<FQID, BCA_Definition.ToolBarMessageData>();
        /// <summary>
        /// Per-camera switch for drawing rule geometry. Enale_DisableRulesOnFQID creates the entry
        /// as ON and toggles it afterwards, and DrawOverlay draws rules only while the entry is ON.
        /// </summary>
        private ConcurrentDictionary<FQID, DrawRulesState> _RulesLookupUptable = new ConcurrentDictionary<FQID, DrawRulesState>();
        private System.Timers.Timer _groomingTimer = new System.Timers.Timer();
        /// <summary>
        /// Drives _ptzTimer_Elapsed every five seconds while live mode is active and keep-alive is
        /// enabled. EnableAllLiveConnections(null) starts it, and DisableAllLiveConnections(null)
        /// and Close stop it.
        /// </summary>
        private System.Timers.Timer _ptzKeepAliveTimer = new System.Timers.Timer();
        /// <summary>
        /// Signature that matches DrawOverlay, so the method can re-invoke itself on the thread
        /// that owns the first open form.
        /// </summary>
        private delegate void DrawOverlayDelegate(ImageViewerAddOn imageViewerAddOn, IDictionary<uint, VCDObject> vcdObjects, IDictionary<byte, VCDCounter> vcdCounters, BIT_CameraObj camerObject, IDictionary<byte, VCDRuleSetup> vcdRulesetup, bool updateNeeded);
        /// <summary>
        /// Object colours. ReadColorSettings overwrites them from the options values, and both Init
        /// and every setupMetadata call run it. Drawing uses only their RGB parts.
        /// </summary>
        private System.Drawing.Color _colorRegularObject = System.Drawing.Color.AliceBlue;
        private System.Drawing.Color _colorAlarmObject = System.Drawing.Color.AliceBlue;
        private System.Drawing.Color _colorFireObject = System.Drawing.Color.AliceBlue;
        private System.Drawing.Color _colorObjectTrace = System.Drawing.Color.AliceBlue;
        private System.Drawing.Color _colorSmokeObject = System.Drawing.Color.AliceBlue;
        private System.Drawing.Color _colorThermalAlarmObject = System.Drawing.Color.AliceBlue;
        private System.Drawing.Color _colorThermalObject = System.Drawing.Color.AliceBlue;
        private System.Drawing.Color _colorOOB = System.Drawing.Color.AliceBlue;

        /// <summary>
        /// Counter label colour and font, also replaced by ReadColorSettings. CreateTextShape
        /// copies the font's family name and size, and spaces the labels by that size.
        /// </summary>
        private System.Drawing.Color _colorCounter = System.Drawing.Color.LightGray;
        private Font _counterFont = new Font(System.Drawing.FontFamily.GenericSansSerif, 20);

        /// <summary>
        /// Font and colour for object properties, read from the options together with the other
        /// settings.
        /// </summary>
        private Font _fontObjectProp = new Font(System.Drawing.FontFamily.GenericSansSerif, 20, System.Drawing.FontStyle.Regular);
        private System.Drawing.Color _colorObjectProp = System.Drawing.Color.Black;
                
        /// <summary>
        /// Configuration API client created along with the plugin. analyzeMetadataStream uses it to
        /// find a camera's configuration item and to validate and save position changes to it.
        /// </summary>
        private IConfigurationService _client = ConfigurationApiClient.CreateClient();
        private double tmpLatitude = 0.1;
        /// <summary>
        /// Overlay id for the tracker and dome status icon. The id one above it holds the
        /// keep-alive indicator, so clearing one of the two overlays leaves the other.
        /// </summary>
        private const int _UNIFIED_OVERLAY = 8490;

        /// <summary>
        /// Class icons loaded once in Init and shared by every image that CreateObjectClassFlag
        /// creates. They stay null if Init fails before reaching them.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage _carBitmapImage;
        private System.Windows.Media.Imaging.BitmapImage _bikeBitmapImage;
        private System.Windows.Media.Imaging.BitmapImage _truckBitmapImage;
        private System.Windows.Media.Imaging.BitmapImage _personBitmapImage;
        private System.Windows.Media.Imaging.BitmapImage _unknownBitmapImage;
        private System.Windows.Media.Imaging.BitmapImage _trainerBitmapImage;

        #region Background Plugin Implementation

        /// <summary>
        /// Identifier the platform uses for this plugin, taken from BCA_Definition.
        /// </summary>
        public override Guid Id => BCA_Definition.FenmeFenBackgroundPlugin;

        public override string Name => "PelteNix";

        // Get Info -> Target
        public override List<EnvironmentType> TargetEnvironments => new List<EnvironmentType>() { EnvironmentType.SmartClient };

        /// <summary>
        /// Tokens returned by RegisterReceiver in Init. Close passes each one back to
        /// UnRegisterReceiver.
        /// </summary>
        private object _applicationModeReceiver = null;
        private object _themeChangedReceiver = null;
        private object _playModeReceiver = null;
        private bool _playmodeChange = false;
        /// <summary>
        /// Speed value carried by the last accepted playback message.
        /// </summary>
        private double _playbackSpeed;

        #endregion

        /// <summary>
        /// Releases what Init set up, so the plugin stops reacting to viewers and to mode, theme
        /// and playback messages. BIT_CameraObj.ResetAccess runs before any handler is removed.
        /// </summary>
        public override void Close()
        {
            BIT_CameraObj.ResetAccess();


            // Close off access to resources
            _groomingTimer.Stop();
            // Removing a freshly created delegate detaches the one added in Init, because
            // delegates compare equal when they have the same target and method.
            _groomingTimer.Elapsed -= new System.Timers.ElapsedEventHandler(_groomingTimer_Elapsed);
            ClientControl.Instance.NewImageViewerControlEvent -= new ClientControl.NewImageViewerControlHandler(NewImageViewerControlEvent);
            EnvironmentManager.Instance.UnRegisterReceiver(_applicationModeReceiver);
            EnvironmentManager.Instance.UnRegisterReceiver(_themeChangedReceiver);
            EnvironmentManager.Instance.UnRegisterReceiver(_playModeReceiver);
            _ptzKeepAliveTimer.Stop();
        }

        /// <summary>
        /// The grooming timer starts before the try block, so it runs even when later setup throws.
        /// Inside the try, the first failure skips every remaining step without a trace. For
        /// example, a colour string that cannot be parsed leaves all class icons unloaded.
        /// </summary>
        public override void Init()
        {
            _groomingTimer.Interval = 2000; // every 2nd second
            _groomingTimer.Elapsed += _groomingTimer_Elapsed;
            _groomingTimer.AutoReset = true;
            _groomingTimer.Start();


            try
            {
                Instance = this; // For keeping track of background object
                _currentSelectedCamera = null;

                // React to new image viewer controls
                ClientControl.Instance.NewImageViewerControlEvent += NewImageViewerControlEvent;

                // Register for mode change event
                _applicationModeReceiver = EnvironmentManager.Instance.RegisterReceiver(ApplicationModeChangedMessage, new MessageIdFilter(MessageId.SmartClient.ShownWorkSpaceChangedIndication));

                // Register for theme and playback change events
                _themeChangedReceiver = EnvironmentManager.Instance.RegisterReceiver(ThemeChangedIndicationHandler, new MessageIdFilter(MessageId.SmartClient.ThemeChangedIndication));
                // Playback indications are filtered by their message id string rather than by a
                // MessageId constant.
                _playModeReceiver = EnvironmentManager.Instance.RegisterReceiver(PlayModeChangeHandler, new MessageIdFilter("SmartClient.PlaybackIndication"));

                // Sends the theme message once at startup, so listeners begin with the current
                // theme. ThemeChangedIndicationHandler sends the same messages on later changes.
                // Theme types other than Light and Dark send nothing.
                _currentTheme = ClientControl.Instance.Theme.ThemeType.ToString();
                if (_currentTheme.Equals("Light"))
                {
                    Message MessageData = new Message("BIT.ThemeChange.Light");
                    EnvironmentManager.Instance.SendMessage(MessageData);
                }
                else if (_currentTheme.Equals("Dark"))
                {
                    Message MessageData = new Message("BIT.ThemeChange.Dark");
                    EnvironmentManager.Instance.SendMessage(MessageData);
                }

                // Colours and fonts must be loaded before any overlay is drawn. A parse failure
                // here ends up in the silent catch.
                ReadColorSettings();
                
                //********************************************************
                // Init Sizes and Images
                //********************************************************
                
                string appLocation = System.IO.Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location);

                // Icons are read from the Resources folder next to the plugin assembly. Setting
                // only DecodePixelWidth makes WPF decode each image 128 pixels wide and keep its
                // aspect ratio, which keeps memory small.
                _carBitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                _carBitmapImage.BeginInit();
                _carBitmapImage.UriSource = new Uri(appLocation + @"\Resources\car.png");
                _carBitmapImage.DecodePixelWidth = 128;
                _carBitmapImage.EndInit();

                _bikeBitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                _bikeBitmapImage.BeginInit();
                _bikeBitmapImage.UriSource = new Uri(appLocation + @"\Resources\bike.png");
                _bikeBitmapImage.DecodePixelWidth = 128;
                _bikeBitmapImage.EndInit();

                _truckBitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                _truckBitmapImage.BeginInit();
                _truckBitmapImage.UriSource = new Uri(appLocation + @"\Resources\truck.png");
                _truckBitmapImage.DecodePixelWidth = 128;
                _truckBitmapImage.EndInit();

                _personBitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                _personBitmapImage.BeginInit();
                _personBitmapImage.UriSource = new Uri(appLocation + @"\Resources\person.png");
                _personBitmapImage.DecodePixelWidth = 128;
                _personBitmapImage.EndInit();

                _trainerBitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                _trainerBitmapImage.BeginInit();
                _trainerBitmapImage.UriSource = new Uri(appLocation + @"\Resources\trainer.png");
                _trainerBitmapImage.DecodePixelWidth = 128;
                _trainerBitmapImage.EndInit();

                // The unknown icon is what CreateObjectClassFlag falls back to for any class name
                // it does not match.
                _unknownBitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                _unknownBitmapImage.BeginInit();
                _unknownBitmapImage.UriSource = new Uri(appLocation + @"\Resources\unknown.png");
                _unknownBitmapImage.DecodePixelWidth = 128;
                _unknownBitmapImage.EndInit();

            }
            catch (Exception)
            {
                // Silent
            }
        }

        /// <summary>
        /// Receiver for playback indications. A message whose data is not PlaybackCommandData is
        /// ignored. Every accepted message stores its speed, and the command string selects the
        /// direction. Any other command also sets _playmodeChange. It returns null because this
        /// receiver gives no reply.
        /// </summary>
        private object PlayModeChangeHandler(Message message, FQID destination, FQID sender)
        {
            PlaybackCommandData mData = message.Data as PlaybackCommandData;
            if (mData == null)
                return null;

            _playbackSpeed = mData.Speed;
            if (mData.Command == "PlayForward")
            {
                _playbackIndication = PlaybackIndication.FORWARD;
            }
            else if (mData.Command == "PlayReverse")
            {
                _playbackIndication = PlaybackIndication.REVERSE;
            }
            else
            {
                _playmodeChange = true;
                _playbackIndication = PlaybackIndication.OTHER;
            }

            return null;
        }
        /// <summary>
        /// Gives every known viewer an empty active-elements layer that follows digital zoom, sits
        /// at z-order 100 and is always shown. A viewer that already has a layer gets it removed
        /// and replaced. Because this runs after each new viewer arrives, the layers of all viewers
        /// are rebuilt and their ids change each time. The work is queued onto the UI thread
        /// separately for each viewer.
        /// </summary>
        private void InstallActiveElementOverlay()
        {
            foreach (var addon in _activeImageViewerAddOns)
            {
                if (addon != null) 
                {
                    // must do overlay on UI thread
                    ClientControl.Instance.CallOnUiThread(() =>
                    {
                        // ImageViewerAddOn_WhenClosed takes the same lock, so adding a layer id
                        // and removing it for the same viewer do not interleave.
                        lock(_OverlayLookupUptable)
                        {
                            if (!_OverlayLookupUptable.ContainsKey(addon))
                            {
                                // The returned id is the only handle to the layer. Every later
                                // update or removal looks it up in _OverlayLookupUptable.
                                var id = addon.ActiveElementsOverlayAdd(new List<Shape>(), new ActiveElementsOverlayRenderParameters()
                                {
                                    FollowDigitalZoom = true,
                                    ZOrder = 100,
                                    ShowAlways = true
                                });

                                _OverlayLookupUptable[addon] = id;
                            }
                            else
                            {
                                // The old layer is removed before the new one is added, so this
                                // code never leaves a viewer with two of its layers.
                                addon.ActiveElementsOverlayRemove(_OverlayLookupUptable[addon]);
                                _OverlayLookupUptable[addon] = addon.ActiveElementsOverlayAdd(new List<Shape>(), new ActiveElementsOverlayRenderParameters()
                                {
                                    FollowDigitalZoom = true,
                                    ZOrder = 100,
                                    ShowAlways = true
                                });
                            }
                        }
                    });
                }
            }
        }



        void _groomingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// A null sender means every active viewer. Replacing the layer content, rather than
        /// removing the layer, keeps its stored id valid for the next DrawOverlay update. Any
        /// exception thrown while walking the list is swallowed.
        /// </summary>
        private void clearOverlaysfromAddons(ImageViewerAddOn sender)
        {
            try
            {
                foreach (var addon in _activeImageViewerAddOns)
                {
                    if (addon != null && (sender == null || sender == addon))
                    {
                        //must do overlay on UI thread
                        ClientControl.Instance.CallOnUiThread(() =>
                        {
                            // Clears the status icon and empties the active-elements layer of the
                            // viewer that stopped, or of every viewer when no sender is given.
                            addon.ClearOverlay(_UNIFIED_OVERLAY);

                            // A viewer without a stored layer id loses only its status icon.
                            if (_OverlayLookupUptable.ContainsKey(addon))
                            {

                                addon.ActiveElementsOverlayUpdate(_OverlayLookupUptable[addon], new List<Shape>(), new ActiveElementsOverlayRenderParameters()
                                {
                                    FollowDigitalZoom = true,
                                    ZOrder = 100,
                                    ShowAlways = true
                                });
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
               // silent
            }
        }

        /// <summary>
        /// Handles workspace switches. It reads the current mode from EnvironmentManager and
        /// ignores the message content. The state is assigned first on purpose: EnableToolBar,
        /// which EnableOnlyCategoriesToolBar calls, chooses what to send according to that state.
        /// </summary>
        private object ApplicationModeChangedMessage(Message message, FQID destination, FQID source)
        {
            // Are we showing Playback
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
            {
                // In playback, every viewer's toolbar is first sent a disabled message and then
                // re-enabled without tracker support. Live metadata is paused and the keep-alive
                // timer stops.
                _imageViewerAddonState = ImageViewerAddonState.PLAYBACK_MODE;
                DisableToolBarAllToolbars(null);
                EnableOnlyCategoriesToolBar(null);
                DisableAllLiveConnections(null);
                _currentSelectedCamera = null;
            }
            // Are we showing Live
            else if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                // Live mode resumes live metadata for every known viewer and may start the
                // keep-alive timer. No toolbar message is sent here; the next decoded packet sends
                // one.
                _imageViewerAddonState = ImageViewerAddonState.LIVE_MODE;
                EnableAllLiveConnections(null);
            }
            // Ok, what are we doing?
            else
            {
                // Any other mode disables toolbars and pauses live metadata before the entries are
                // dropped below.
                _imageViewerAddonState = ImageViewerAddonState.NOT_KNOWN;
                DisableToolBarAllToolbars(null);
                DisableAllLiveConnections(null);
                // Only the unknown-mode path forgets the viewers, and the forgotten entries are
                // released. Re-entering live mode then has no entries to enable until viewers are
                // set up again.
                foreach (var addon in _cameraInfoLookUptable)
                {
                    addon.Value.Close();
                }
                _cameraInfoLookUptable.Clear();
                _currentSelectedCamera = null;
            }
            return null;
        }
        /// <summary>
        /// Sends a disabled toolbar message for one viewer's camera, or for every known viewer when
        /// sender is null. Only viewers present in _cameraInfoLookUptable are reached, so a viewer
        /// without an entry gets no message.
        /// </summary>
        private void DisableToolBarAllToolbars(ImageViewerAddOn sender)
        {
            foreach (KeyValuePair<ImageViewerAddOn, BIT_CameraObj> addon in _cameraInfoLookUptable)
            {
                // is it for everyone?
                if (sender != null)
                {
                    // is it for this Addon only
                    if (sender == addon.Key)
                    {
                        DisableToolBar(addon.Key);
                    }
                }
                else
                    DisableToolBar(addon.Key);
            }
        }

        /// <summary>
        /// Uses the same selection rule as DisableToolBarAllToolbars, but enables the toolbar with
        /// tracker state OFF. What the message carries depends on _imageViewerAddonState inside
        /// EnableToolBar.
        /// </summary>
        private void EnableOnlyCategoriesToolBar(ImageViewerAddOn sender)
        {
            foreach (KeyValuePair<ImageViewerAddOn, BIT_CameraObj> addon in _cameraInfoLookUptable)
            {
                // is it for everyone?
                if (sender != null)
                {
                    // is it for this Addon only
                    if (sender == addon.Key)
                    {
                        EnableToolBar(addon.Key, EVCD_TrackerState.OFF);
                    }
                }
                else
                    EnableToolBar(addon.Key, EVCD_TrackerState.OFF);
            }
        }

        /// <summary>
        /// Pauses live metadata by clearing LiveModeStart on the matching camera objects, and
        /// removes the keep-alive icon on the UI thread. Only a call for all viewers stops the
        /// keep-alive timer and detaches its handler. When a single viewer stops, the timer keeps
        /// running for the others.
        /// </summary>
        private void DisableAllLiveConnections(ImageViewerAddOn sender)
        {
            foreach (var addon in _cameraInfoLookUptable)
            {
                if (sender != null)
                {
                    if (sender == addon.Key)
                    {
                        if (addon.Value._metadataSource != null)
                            addon.Value._metadataSource.LiveModeStart = false;

                        // Inside this lambda, sender is the same viewer as addon.Key.
                        ClientControl.Instance.CallOnUiThread(() => {
                            sender.ClearOverlay(_UNIFIED_OVERLAY + 1);
                        });
                    }
                }
                else
                {
                    if (addon.Value._metadataSource != null)
                        addon.Value._metadataSource.LiveModeStart = false;

                    //must do overlay on UI thread
                    ClientControl.Instance.CallOnUiThread(() => {
                        addon.Key.ClearOverlay(_UNIFIED_OVERLAY + 1);
                        });
                }
            }

            //Stop Keep Alive
            if (sender == null)
            {
                _ptzKeepAliveTimer.Stop();
                // Removal works with a new delegate because delegates for the same method and
                // target compare equal. EnableAllLiveConnections attaches the handler again.
                _ptzKeepAliveTimer.Elapsed -= new System.Timers.ElapsedEventHandler(_ptzTimer_Elapsed);
            }
        }

        /// <summary>
        /// Mirrors DisableAllLiveConnections: it sets LiveModeStart and calls CheckIxdalinPTZ on
        /// the matching camera objects. The keep-alive timer starts only for a call covering all
        /// viewers, and only when the options enable keep-alive. A single viewer going live leaves
        /// the timer as it is.
        /// </summary>
        private void EnableAllLiveConnections(ImageViewerAddOn sender)
        {
            foreach (var addon in _cameraInfoLookUptable)
            {
                // is it for everyone?
                if (sender != null)
                {
                    // is it for this Addon only
                    if (sender == addon.Key)
                    {
                        if (addon.Value._metadataSource != null)
                            addon.Value._metadataSource.LiveModeStart = true;

                        if (addon.Value != null)
                            addon.Value.CheckIxdalinPTZ();
                    }
                }
                else
                {
                    if (addon.Value._metadataSource != null)
                        addon.Value._metadataSource.LiveModeStart = true;

                    if (addon.Value != null)
                        addon.Value.CheckIxdalinPTZ();
                }

            }
            //Start Keep Alive
            if ((sender == null) && BIT_OptionsDialogPlugin.EnableKeepAlive)
            {
                // The handler is removed before it is added, so repeated live-mode switches
                // leave it attached once and each tick sends one keep-alive per camera.
                _ptzKeepAliveTimer.Interval = 5000;
                _ptzKeepAliveTimer.Elapsed -= new System.Timers.ElapsedEventHandler(_ptzTimer_Elapsed);
                _ptzKeepAliveTimer.Elapsed += new System.Timers.ElapsedEventHandler(_ptzTimer_Elapsed);
                _ptzKeepAliveTimer.AutoReset = true;
                _ptzKeepAliveTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a timer thread at each tick. It locks the camera table, the same lock
        /// ImageViewerAddOn_WhenClosed takes, so no entry is closed during the walk. Each camera
        /// object is asked to send a keep-alive with an offset that grows with the number already
        /// sent. Every camera that reports a send gets a log line and the next frame of a rotating
        /// clock icon.
        /// </summary>
        private void _ptzTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_cameraInfoLookUptable)
            {
                Int32 ptzCommandCounter = 0;//Used to add line returns between cameras
                Int32 commandInterval = 100;//To send Keep Alive Aux
                // More than nine cameras widens the step from 100 to 500. Example with ten
                // entries: the first three cameras that send get offsets 0, 500 and 1000. A camera
                // that does not send does not advance the counter.
                if (_cameraInfoLookUptable.Count > 9)
                {
                    commandInterval = 500;
                }
                foreach (var addon in _cameraInfoLookUptable)
                {
                    if ((addon.Value != null) && addon.Value.KeepAlive(ptzCommandCounter * commandInterval))
                    {
                        Ixdalin_CommonPluginFiles.Loging.SendLog(false, "Sent keep alive AUX to: " + addon.Key?.CameraName, ref BCA_Definition._LogFileName, "KeepAlive");
                        ptzCommandCounter++;

                        Bitmap bitmap = null;
                        // KeepAliveCounter modulo 3 cycles the icon through three frames on
                        // successive sends: 0 gives time16_1, 1 gives time16_2, 2 gives time16_3,
                        // and then it starts over.
                        switch (addon.Value.KeepAliveCounter % 3)
                        {
                            case 0:
                                {
                                    bitmap = new Bitmap(Resources.time16_1);
                                    break;
                                }
                            case 1:
                                {
                                    bitmap = new Bitmap(Resources.time16_2);
                                    break;
                                }
                            default:
                                {
                                    bitmap = new Bitmap(Resources.time16_3);
                                    break;
                                }
                        }
                        addon.Value.KeepAliveCounter++;

                        try
                        {
                            //must do overlay on UI thread
                            ClientControl.Instance.CallOnUiThread(() =>
                            {
                                // Docked top-left at scale 0.025 on its own overlay id, so it does
                                // not replace the status icon docked top-right.
                                addon.Key.SetOverlay(bitmap, _UNIFIED_OVERLAY + 1, true, false, false, 0.025, DockStyle.Top, DockStyle.Left, 0, 0);
                            });
                        }
                        catch (Exception oex)
                        {
                            EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT, "BIT: Error: " + oex.ToString());
                        }
                        bitmap.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the theme from ClientControl instead of the message data and rebroadcasts it the
        /// same way Init does. Theme types other than Light and Dark send nothing.
        /// </summary>
        private object ThemeChangedIndicationHandler(Message message, FQID destination, FQID source)
        {
            _currentTheme = ClientControl.Instance.Theme.ThemeType.ToString();
            if (_currentTheme.Equals("Light"))
            {
                Message MessageData = new Message("BIT.ThemeChange.Light");
                EnvironmentManager.Instance.SendMessage(MessageData);
            }
            else if (_currentTheme.Equals("Dark"))
            {
                Message MessageData = new Message("BIT.ThemeChange.Dark");
                EnvironmentManager.Instance.SendMessage(MessageData);
            }
            return null;
        }

        /// <summary>
        /// Passes live source events to analyzeMetadataStream, together with the viewer that
        /// installMetadataSource captured when it subscribed. An event without content is dropped.
        /// </summary>
        private void OnLiveContentEvent(MetadataLiveSource sender, MetadataLiveContent e, ImageViewerAddOn imageViewerAddOn)
        {
            var newContent = e.Content;
            if (newContent != null)
            {
                analyzeMetadataStream(sender, newContent, imageViewerAddOn);

            }
        }
        /// <summary>
        /// Tears down one closing viewer in order. It detaches its playback and live handlers,
        /// removes its overlay layer, drops it from the active list, and finally removes and closes
        /// its camera object.
        /// </summary>
        private void ImageViewerAddOn_WhenClosed(Object sender, EventArgs e)
        {
            ImageViewerAddOn addOn = sender as ImageViewerAddOn;
            if (addOn != null)
            {
                addOn.RecordedImageReceivedEvent -= ImageViewerAddOn_RecordedImageReceivedEvent;
                addOn.StartLiveEvent -= ImageViewerAddOn_StartLiveEvent;
                addOn.StopLiveEvent -= ImageViewerAddOn_StopLiveEvent;
                // The layer id is needed to remove the layer, so the layer comes off the viewer
                // before the dictionary entry is deleted.
                lock(_OverlayLookupUptable)
                {
                    if (_OverlayLookupUptable.ContainsKey(addOn))
                    {
                        addOn.ActiveElementsOverlayRemove(_OverlayLookupUptable[addOn]);
                        _OverlayLookupUptable.TryRemove(addOn, out _);
                    }
                }
                // _activeImageViewerAddOns is a plain List, so every add and remove takes this
                // lock.
                lock (_activeImageViewerAddOns)
                {
                    if (_activeImageViewerAddOns.Contains(addOn))
                        _activeImageViewerAddOns.Remove(addOn);
                }

                // Locked like _ptzTimer_Elapsed and getTupleFromMetadataLive, so a keep-alive pass
                // or a reverse lookup never sees the entry while it is being closed.
                lock (_cameraInfoLookUptable)
                {
                    if (_cameraInfoLookUptable.ContainsKey(addOn))
                    {
                        // The removed entry closes its metadata sources and releases its receiver.
                        _cameraInfoLookUptable.TryRemove(addOn, out var removedcamobj);
                        removedcamobj?.Close();
                        removedcamobj = null;
                    }
                }
            }
        }

        /// <summary>
        /// Resumes live metadata for this viewer only, and leaves the keep-alive timer alone. If
        /// the sender is not an ImageViewerAddOn, the cast gives null and every viewer is resumed,
        /// which can also start the timer.
        /// </summary>
        private void ImageViewerAddOn_StartLiveEvent(object sender, PassRequestEventArgs e)
        {
            ImageViewerAddOn source = sender as ImageViewerAddOn;
            EnableAllLiveConnections(source);
        }

        //START: WPF OVERLAY
        private void setupMetadata(object sender)
        {
            // Prepares one viewer for overlays. It refreshes colours from the options, makes sure
            // a camera object exists when the camera differs from the last one set up, and
            // installs metadata sources if the plugin is enabled. Any failure, including a colour
            // string that cannot be parsed, is swallowed and leaves the viewer without metadata.
            try
            {
                ReadColorSettings();


                ImageViewerAddOn imageViewerAddOn = sender as ImageViewerAddOn;
                if (imageViewerAddOn is object)
                {
                    if (imageViewerAddOn.CameraFQID is object)
                    {
                        // A viewer showing the same camera as the last setup skips the table
                        // insert but still reaches EnableMetaData below.
                        if (Instance._currentSelectedCamera != imageViewerAddOn.CameraFQID)
                        {
                            // Store the current camera selection
                            Instance._currentSelectedCamera = imageViewerAddOn.CameraFQID;
                            if (!Instance._cameraInfoLookUptable.ContainsKey(imageViewerAddOn))
                            {
                                BIT_CameraObj tmpCamObj = new BIT_CameraObj(imageViewerAddOn.CameraFQID);
                                // The update delegate runs only if another thread added the key
                                // after the ContainsKey check. It returns the new object, so the
                                // newest object is stored.
                                Instance._cameraInfoLookUptable.AddOrUpdate(imageViewerAddOn, tmpCamObj, (key, existingVal) => {
                                    if (tmpCamObj != existingVal)
                                    {
                                        existingVal = tmpCamObj;
                                    }
                                    return existingVal;
                                });
                            }
                        }


                        // Enable here means: is the plugin active
                        if (BIT_OptionsDialogPlugin.EnablePlugin)
                        {
                            // EnableMetaData goes on to replace this entry with one that carries
                            // the metadata sources.
                            EnableMetaData(imageViewerAddOn.CameraFQID, imageViewerAddOn);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // SILENT
            }
        }

        //END: WPF OVERLAY

        private void ReadColorSettings()
        {
            // Converts the HTML colour strings from the options with ColorTranslator; for example
            // "#FF0000" gives red. Object colours later use only their RGB parts, while the
            // counter colour keeps its alpha as well.
            _colorRegularObject = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorRegularObject);
            _colorAlarmObject = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorAlarmObject);
            _colorFireObject = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorFireObject);
            _colorObjectTrace = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorObjectTrace);
            _colorSmokeObject = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorSmokeObject);
            _colorThermalAlarmObject = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorThermalAlarmObject);
            _colorThermalObject = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorThermalObject);
            _colorOOB = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorOutOfBounds);

            _colorCounter = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorCounter);
            var conv = new FontConverter();
            // HtmlDecode turns entities such as &quot; back into characters before FontConverter
            // parses the font description. A string it cannot parse throws to the caller.
            _counterFont = (Font)conv.ConvertFromString(System.Net.WebUtility.HtmlDecode(BIT_OptionsDialogPlugin.FontCounter));
            _colorObjectProp = System.Drawing.ColorTranslator.FromHtml(BIT_OptionsDialogPlugin.ColorObjectProperties);
            _fontObjectProp = (Font)conv.ConvertFromString(System.Net.WebUtility.HtmlDecode(BIT_OptionsDialogPlugin.FontObjectProperties));
        }

        /// <summary>
        /// Splits the changed-status flags into named booleans. Each one tests a single bit of
        /// ChangedStatusFlags with a bitwise AND and is true when that status changed in this
        /// event.
        /// </summary>
        private void OnLiveStatusEvent(object sender, LiveStatusEventArgs args)
        {
            if (args != null)
            {
                bool deviceConnectionChanged = (args.ChangedStatusFlags & LiveStatusFlags.DeviceConnectionStatus) != 0;
                bool requestedFrameRateChanged = (args.ChangedStatusFlags & LiveStatusFlags.RequestedFrameRate) != 0;
                bool deviceFpsChanged = (args.ChangedStatusFlags & LiveStatusFlags.DeviceFPS) != 0;
                bool viewFpsChanged = (args.ChangedStatusFlags & LiveStatusFlags.ViewFPS) != 0;
                bool liveContentChanged = (args.ChangedStatusFlags & LiveStatusFlags.LiveContent) != 0;
                bool isRunningChanged = (args.ChangedStatusFlags & LiveStatusFlags.IsRunning) != 0;
                bool playbackTimeChanged = (args.ChangedStatusFlags & LiveStatusFlags.PlaybackVideoTime) != 0;
                bool sequenceChanged = (args.ChangedStatusFlags & LiveStatusFlags.Sequence) != 0;
            }
        }

        /// <summary>
        /// Entry point for each viewer the client creates. The order is: register its events, set
        /// up its camera object and metadata, add it to the active list, then rebuild the overlay
        /// layers of all active viewers. Exceptions are swallowed so none reach the caller.
        /// </summary>
        private void NewImageViewerControlEvent(ImageViewerAddOn imageViewerAddOn)
        {
            // Is this the active (selected) camera
            try
            {
                if (imageViewerAddOn != null)
                {
                    RegisterEvents(imageViewerAddOn);

                    setupMetadata(imageViewerAddOn);

                    lock (_activeImageViewerAddOns)
                    {
                        _activeImageViewerAddOns.Add(imageViewerAddOn);
                    }
                    // add at least one active element, otherwise AddOnControls will always be 0x0
                    InstallActiveElementOverlay();
                }
                else // imageAddOn is null
                {
                    // remove Overlay Control from previously used imageAddOn
                    RemoveLogicalChild(imageViewerAddOn);
                }
            }
            catch(Exception)
            {
                // do not throw up
            }
        }

        /// <summary>
        /// Hooks the five viewer events this class handles. ImageViewerAddOn_WhenClosed detaches
        /// three of them, and so does analyzeMetadataStream after repeated empty packets.
        /// </summary>
        private void RegisterEvents(ImageViewerAddOn imageViewerAddOn)
        {
            imageViewerAddOn.PropertyChangedEvent += ImageViewerAddOn_PropertyChangedEvent;
            imageViewerAddOn.RecordedImageReceivedEvent += ImageViewerAddOn_RecordedImageReceivedEvent;
            imageViewerAddOn.CloseEvent += ImageViewerAddOn_WhenClosed;
            imageViewerAddOn.StartLiveEvent += ImageViewerAddOn_StartLiveEvent;
            imageViewerAddOn.StopLiveEvent += ImageViewerAddOn_StopLiveEvent;
        }

        /// <summary>
        /// Ends a viewer's live state. It disables the toolbar, pauses live metadata and removes
        /// the keep-alive icon, forgets the selected camera, and empties the overlays. A sender
        /// that is not an ImageViewerAddOn becomes null and applies all of this to every viewer.
        /// </summary>
        private void ImageViewerAddOn_StopLiveEvent(object sender, PassRequestEventArgs e)
        {
            ImageViewerAddOn source = sender as ImageViewerAddOn;
            DisableToolBarAllToolbars(source);
            DisableAllLiveConnections(source);
            _currentSelectedCamera = null;
            clearOverlaysfromAddons(source);
        }

        /// <summary>
        /// Creates a camera object for a viewer whose camera becomes known only after the viewer
        /// was created. An existing entry is not replaced here; installMetadataSource is the place
        /// where entries are rebuilt.
        /// </summary>
        private void ImageViewerAddOn_PropertyChangedEvent(object sender, EventArgs e)
        {
            ImageViewerAddOn source = sender as ImageViewerAddOn;
            if (source is object)
            {
                if (source.CameraFQID is object)
                {
                    if (!Instance._cameraInfoLookUptable.ContainsKey(source))
                    {
                        BIT_CameraObj tmpCamObj = new BIT_CameraObj(source.CameraFQID);
                        Instance._cameraInfoLookUptable.AddOrUpdate(source, tmpCamObj, (key, existingVal) => {
                            if (tmpCamObj != existingVal)
                            {
                                existingVal = tmpCamObj;
                            }
                            return existingVal;
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Drives the overlay during playback. For each recorded frame it looks up the metadata
        /// packet for the frame time. The packet is drawn only when its time lies within 600 ms
        /// either side of the frame and differs from the last drawn packet. Example: a frame at
        /// 10:00:00.000 accepts packets stamped from 09:59:59.400 through 10:00:00.600. Missing or
        /// out-of-window metadata leaves only the counter labels on the layer.
        /// </summary>
        private void ImageViewerAddOn_RecordedImageReceivedEvent(object sender, RecordedImageReceivedEventArgs e)
        {
            ImageViewerAddOn imageViewerAddOn = sender as ImageViewerAddOn;
            if (imageViewerAddOn != null)
            {
                BIT_CameraObj camObj = null;
                try
                {
                    // The indexer throws for a viewer without an entry, and the catch below turns
                    // that into a silent return.
                    camObj = _cameraInfoLookUptable[imageViewerAddOn];

                    if (camObj._metadataReplaySource == null)
                        return;


                    // The packet is kept on the camera object only until it has been drawn.
                    camObj._followingMetadataContent = camObj._metadataReplaySource.Get(e.DateTime);
                    if (camObj._followingMetadataContent == null)
                    {
                        ClearCurrentOverlay(imageViewerAddOn, camObj);
                        return;
                    }

                    DateTime earlierTime = e.DateTime.AddMilliseconds(-600);
                    DateTime laterTime = e.DateTime.AddMilliseconds(600); // Hack for delay in metadata
                    // Both ends of the window are inclusive, so a packet exactly 600 ms away is
                    // still shown.
                    if (camObj._followingMetadataContent.DateTime < earlierTime || camObj._followingMetadataContent.DateTime > laterTime)
                    {
                        ClearCurrentOverlay(imageViewerAddOn, camObj);
                        return;
                    }

                    // Avoid same status in overlay on same frame.
                    if (camObj._followingMetadataContent.DateTime == (camObj._overlayPlaybackTime))
                    {
                        return;
                    }


                    // Stored before drawing, so a repeated frame that resolves to the same packet
                    // returns early above.
                    camObj._overlayPlaybackTime = camObj._followingMetadataContent.DateTime;

                    // Show the metadata
                    analyzeMetadataStream(camObj._metadataSource, camObj._followingMetadataContent.Content, imageViewerAddOn);
                    camObj._followingMetadataContent = null;
                }
                catch (Exception)
                {
                    return;
                }
                //must do overlay on UI thread
                ClientControl.Instance.CallOnUiThread(() => {
                    // Reached only after a packet has been drawn. In playback the status icon
                    // overlay is removed again after each drawn frame.
                    imageViewerAddOn.ClearOverlay(_UNIFIED_OVERLAY);
                });
            }
        }

        /// <summary>
        /// Replaces the viewer's active-elements content with only the stored counter labels, which
        /// removes object and rule shapes. The labels come from _counterList as DrawOverlay last
        /// filled it, so counter text stays visible while metadata is missing. A viewer without a
        /// layer id is left alone.
        /// </summary>
        private void ClearCurrentOverlay(ImageViewerAddOn imageViewerAddOn, BIT_CameraObj camObj)
        {
            try
            {
                if (_OverlayLookupUptable.ContainsKey(imageViewerAddOn))
                {
                    int counterCounter = 0;
                    List<FrameworkElement> shapes = new List<FrameworkElement>();
                    foreach (string counterNameAndValue in camObj._counterList)
                    {
                        // Each label's index in the list sets its vertical slot in
                        // CreateTextShape.
                        shapes.Add(CreateTextShape(counterNameAndValue, counterCounter));
                        counterCounter++;
                    }
                    imageViewerAddOn.ActiveElementsOverlayUpdate(_OverlayLookupUptable[imageViewerAddOn], shapes);

                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Reverse lookup of the viewers fed by one live metadata source. It returns every viewer
        /// whose camera object holds this exact source; the list may be empty or contain several
        /// viewers.
        /// </summary>
        private List<ImageViewerAddOn> getTupleFromMetadataLive(MetadataLiveSource src)
        {
            List<ImageViewerAddOn> retList = new List<ImageViewerAddOn>();
            lock (_cameraInfoLookUptable)
            {
                foreach (var addon in _cameraInfoLookUptable)
                {
                    if (addon.Value._metadataSource == src)
                    {
                        retList.Add(addon.Key);
                    }
                }
            }
            return retList;
        }
        /// <summary>
        /// Broadcasts a BIT.ToolBar message that enables the toolbar for the viewer's camera. In
        /// live mode the message reports tracker support, in playback it does not, and in NOT_KNOWN
        /// nothing is sent. The tracker state passes through unchanged in both cases.
        /// </summary>
        private void EnableToolBar(ImageViewerAddOn imageViewerAddOn, EVCD_TrackerState trackerMode)
        {
            if (_imageViewerAddonState == ImageViewerAddonState.LIVE_MODE)
            {
                Message MessageData = new Message("BIT.ToolBar");
                MessageData.Data = new BCA_Definition.ToolBarMessageData()
                {
                    isEnabled = true,  // other options are available here
                    CameraFQID = imageViewerAddOn.CameraFQID,
                    hasITracker = true,
                    trackerState = trackerMode,
                    hasMic = false

                };
                EnvironmentManager.Instance.SendMessage(MessageData);
            }
            else if (_imageViewerAddonState == ImageViewerAddonState.PLAYBACK_MODE)
            {
                Message MessageData = new Message("BIT.ToolBar");
                MessageData.Data = new BCA_Definition.ToolBarMessageData()
                {
                    isEnabled = true,  // other options are available here
                    CameraFQID = imageViewerAddOn.CameraFQID,
                    hasITracker = false, // other options are available here
                    trackerState = trackerMode,
                    hasMic = false

                };
                EnvironmentManager.Instance.SendMessage(MessageData);
            }

        }

        /// <summary>
        /// Sends a toolbar message that stays enabled but reports no tracker support, and only in
        /// live mode. analyzeMetadataStream uses it for PTZ cameras without tracker permission.
        /// </summary>
        private void DisableToolBar(ImageViewerAddOn imageViewerAddOn, EVCD_TrackerState trackerMode)
        {
            // other options are available here
            if (_imageViewerAddonState == ImageViewerAddonState.LIVE_MODE)
            {
                Message MessageData = new Message("BIT.ToolBar");
                MessageData.Data = new BCA_Definition.ToolBarMessageData()
                {
                    isEnabled = true,  // other options are available here
                    CameraFQID = imageViewerAddOn.CameraFQID,
                    hasITracker = false,
                    trackerState = trackerMode,
                    hasMic = false

                };
                EnvironmentManager.Instance.SendMessage(MessageData);
            }
        }

        /// <summary>
        /// Reads an XML reply to a driver command and updates the camera's capability record. A
        /// stored record is edited in place; otherwise a fresh record is filled and then inserted
        /// by addorupdateCapa. Clearing XmlResolver stops the parser from fetching external
        /// resources named in the reply.
        /// </summary>
        public void parseResponse(String responseData, VideoOS.Platform.FQID camFQID)
        {
            BCA_Definition.ToolBarMessageData camera = new BCA_Definition.ToolBarMessageData();
            if (_cameraCapaLookUptable.Count != 0)
            {
                if (_cameraCapaLookUptable.ContainsKey(camFQID))
                {
                    _cameraCapaLookUptable.TryGetValue(camFQID, out camera);
                }
            }
            if (camera is null) { return; }

            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;

            // First path: the text of rcp/result/str, with all whitespace removed before any
            // matching.
            String xpath = "rcp/result/str";
            xml.Load(new StringReader(responseData));

            String output;
            var node = xml.SelectSingleNode(xpath);
            if (node is object)
            {
                output = Regex.Replace(node.InnerText, @"\s+", "");
                // When the text contains "022001", the two characters before the last two are the
                // selector. A text ending in "11ab" gives "11", which sets mic, wiper and washer.
                // Values that are not listed change nothing.
                if (output.Contains("022001"))
                {
                    string par1 = output.Substring(output.Length - 4, 2);
                    if (par1 == "11"
                        || par1 == "17"
                        || par1 == "18"
                        || par1 == "1f")
                    {
                        camera.hasMic = true;
                        camera.hasWiper = true;
                        camera.hasWasher = true;
                    }
                    else if (par1 == "00"
                        || par1 == "03"
                        || par1 == "0d"
                        || par1 == "16"
                        || par1 == "19"
                        || par1 == "1a"
                        || par1 == "21")
                    {
                        camera.hasAutoDome = true;
                        camera.hasPtz = true;
                    }
                }
                else if (output.Contains("041201"))
                {
                    string par1 = output.Substring(output.Length - 2);
                    if (par1 == "02")
                    {
                        camera.hasIRLight = true;
                        camera.hasMicLight = false;
                    }
                    else if (par1 == "03")
                    {
                        camera.hasIRLight = false;
                        camera.hasMicLight = true;
                    }
                    else if (par1 == "04")
                    {
                        camera.hasIRLight = true;
                        camera.hasMicLight = true;
                    }
                    else
                    {
                        camera.hasIRLight = false;
                        camera.hasMicLight = false;
                    }
                }
            }

            // Second path: when the command hex contains "0x0b86", the mere presence of a result
            // hex node sets hasAutoTrackerStatus, and its absence clears it. The node's value is
            // never read.
            xpath = "rcp/command/hex";
            xml.Load(new StringReader(responseData));
            node = xml.SelectSingleNode(xpath);
            if (node is object)
            {
                output = Regex.Replace(node.InnerText, @"\s+", "");
                if (output.Contains("0x0b86"))
                {
                    xpath = "rcp/result/hex";
                    xml.Load(new StringReader(responseData));
                    node = xml.SelectSingleNode(xpath);
                    if (node is object)
                    {
                        camera.hasAutoTrackerStatus = true;
                    }
                    else
                    {
                        camera.hasAutoTrackerStatus = false;
                    }
                }
            }

            // For a record that is already stored, this adds nothing, because the changes above
            // were made on the shared object.
            if (!(camFQID is null))
            {
                addorupdateCapa(camFQID, camera);
            }
        }

        /// <summary>
        /// Inserts a capability record for a camera that has none yet. It does nothing before Init
        /// has set Instance, and nothing for a null camera id.
        /// </summary>
        internal static void addorupdateCapa(FQID currentCamera, BCA_Definition.ToolBarMessageData receivedCapa)
        {
            if (Instance is null) return;
            if (!(currentCamera is null))
            {
                // An existing key is never overwritten. Edits to a stored object still take
                // effect because callers change it in place.
                if (!_cameraCapaLookUptable.ContainsKey(currentCamera))
                {
                    // The update delegate runs only if another thread inserted the key after the
                    // check. In that case it stores the received record.
                    _cameraCapaLookUptable.AddOrUpdate(currentCamera, receivedCapa, (key, existingVal) =>
                    {
                        if (receivedCapa != existingVal)
                        {
                            existingVal = receivedCapa;
                        }
                        return existingVal;
                    });
                }
            }
        }

        /// <summary>
        /// Sends a disabled toolbar message for the viewer's camera whatever the workspace mode is.
        /// Every other field keeps its default value.
        /// </summary>
        private void DisableToolBar(ImageViewerAddOn imageViewerAddOn)
        {            
            Message MessageData = new Message("BIT.ToolBar");
            MessageData.Data = new BCA_Definition.ToolBarMessageData()
            {
                isEnabled = false,  // other options are available here
                CameraFQID = imageViewerAddOn.CameraFQID
            };
            EnvironmentManager.Instance.SendMessage(MessageData);        }

        /// <summary>
        /// Looks up the camera's configuration item and installs the first related item whose kind
        /// is Metadata. The loop stops there, so further metadata items are ignored, and a camera
        /// without one gets no sources. A lookup that returns null throws, and setupMetadata
        /// swallows the exception.
        /// </summary>
        private void EnableMetaData(FQID cameraFQID, ImageViewerAddOn imageViewerAddOn)
        {
            //List of cameras
            Item camera = Configuration.Instance.GetItem(cameraFQID);

            Dictionary<string, string> cameraProperties = camera.Properties;

            List<Item> ItemsRelated = camera.GetRelated();
            foreach (Item thisItemRelated in ItemsRelated)
            {
                if (thisItemRelated.FQID.Kind == Kind.Metadata)
                {
                    installMetadataSource(thisItemRelated, cameraFQID, imageViewerAddOn);
                    return;
                }
            }
        }

        /// <summary>
        /// Turns the decoder's rule setup into WPF shapes by refilling the camera object's reusable
        /// field, line and route polylines. Points are normalised coordinates clamped to 0..1 and
        /// scaled to the paint size; for example (0.5, 1.2) on 800×600 becomes (400, 600). Lines
        /// and routes with a direction get arrowheads, routes also get an outline polygon from
        /// FindNodes, and every shape uses the object-trace colour.
        /// </summary>
        private List<FrameworkElement> ReadConfig(IDictionary<byte, VCDRuleSetup> vcdRuleSetup, ImageViewerAddOn imageViewerAddOn, BIT_CameraObj camerObject)
        {
            int primitiveCounter = 0;
            List<FrameworkElement> shapes = new List<FrameworkElement>();
            // Paint size is the viewer's drawing area in pixels, and every normalised coordinate
            // below is scaled by it.
            int imageWidth = imageViewerAddOn.PaintSize.Width;
            int imageHeight = imageViewerAddOn.PaintSize.Height;
            foreach (KeyValuePair<byte, VCDRuleSetup> vcdRSetup in vcdRuleSetup)
            {
                VCDRuleSetup vcdRSu = vcdRSetup.Value;
                if (vcdRSu.getPrmitive().Count > 0)
                {
                    for (int indexPR = 0; indexPR < vcdRSu.getPrmitive().Count; indexPR++)
                    {
                        // All three polylines in the slot are cleared, and only the one whose kind
                        // matches the primitive name is refilled.
                        camerObject._primitive_Field[primitiveCounter + indexPR].Points.Clear();
                        camerObject._primitive_Line[primitiveCounter + indexPR].Points.Clear();
                        camerObject._primitive_Route[primitiveCounter + indexPR].Points.Clear();

                        foreach (KeyValuePair<Double, Double> pairs in vcdRSu.m_primitves[indexPR].getPoints())
                        {
                            // The kind comes from a substring of the primitive name, tested in the
                            // order Field, Line, Route. The first match wins.
                            if (vcdRSu.m_primitves[indexPR].m_primitiveName.Contains("Field"))
                            {
                                camerObject._primitive_Field[primitiveCounter + indexPR].Points.Add(new Point(Convert.ToInt32(Math.Min(Math.Max(pairs.Key, 0), 1) * imageWidth),
                             Convert.ToInt32(Math.Min(Math.Max(pairs.Value, 0), 1) * imageHeight)));
                            }
                            else if (vcdRSu.m_primitves[indexPR].m_primitiveName.Contains("Line"))
                            {
                                camerObject._primitive_Line[primitiveCounter + indexPR].Points.Add(new Point(Convert.ToInt32(Math.Min(Math.Max(pairs.Key, 0), 1) * imageWidth),
                         Convert.ToInt32(Math.Min(Math.Max(pairs.Value, 0), 1) * imageHeight)));
                            }
                            else if (vcdRSu.m_primitves[indexPR].m_primitiveName.Contains("Route"))
                            {
                                camerObject._primitive_Route[primitiveCounter + indexPR].Points.Add(new Point(Convert.ToInt32(Math.Min(Math.Max(pairs.Key, 0), 1) * imageWidth),
                         Convert.ToInt32(Math.Min(Math.Max(pairs.Value, 0), 1) * imageHeight)));

                            }
                        }

                        //Object trace color with rules
                        try
                        {
                            if (vcdRSu.m_primitves[indexPR].m_primitiveName.Contains("Field"))
                            {
                                camerObject._primitive_Field[primitiveCounter + indexPR].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                shapes.Add(camerObject._primitive_Field[primitiveCounter + indexPR]);
                            }
                            else if (vcdRSu.m_primitves[indexPR].m_primitiveName.Contains("Line"))
                            {
                                camerObject._primitive_Line[primitiveCounter + indexPR].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                shapes.Add(camerObject._primitive_Line[primitiveCounter + indexPR]);

                                // Arrows are added only when the direction text is not "0".
                                // DrawArrows receives that text unchanged.
                                if (vcdRSu.m_primitves[indexPR].m_primitiveDirection.ToString() != "0")
                                {
                                    List<Path> arrowPath = DrawArrows(imageViewerAddOn, camerObject._primitive_Line[primitiveCounter + indexPR], vcdRSu.m_primitves[indexPR].m_primitiveDirection.ToString(), "Line");
                                    if (arrowPath.Count > 0)
                                    {
                                        shapes.AddRange(arrowPath);
                                    }
                                }
                            }
                            else if (vcdRSu.m_primitves[indexPR].m_primitiveName.Contains("Route"))
                            {
                                camerObject._primitive_Route[primitiveCounter + indexPR].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                shapes.Add(camerObject._primitive_Route[primitiveCounter + indexPR]);

                                if (vcdRSu.m_primitves[indexPR].m_primitiveDirection.ToString() != "0")
                                {

                                    List<Path> arrowPath = DrawArrows(imageViewerAddOn, camerObject._primitive_Route[primitiveCounter + indexPR], vcdRSu.m_primitves[indexPR].m_primitiveDirection.ToString(), "Route");
                                    if (arrowPath.Count > 0)
                                    {
                                        shapes.AddRange(arrowPath);
                                    }
                                }

                                // The outline is built from the per-node distances, which
                                // FindNodes scales by image height. A failure anywhere in one
                                // primitive's shapes is swallowed and the loop continues.
                                Polygon routeOutline = FindNodes(imageViewerAddOn, camerObject._primitive_Route[primitiveCounter + indexPR], vcdRSu.m_primitves[indexPR].m_primitiveDistance, "Route", imageWidth, imageHeight);
                                routeOutline.Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                shapes.Add(routeOutline);
                            }

                            primitiveCounter++;
                            primitiveCounter += indexPR;

                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return shapes;
        }

        /// <summary>
        /// Toggles rule drawing for a camera. Only a call carrying CLICK creates the entry, and it
        /// starts as ON; calls with other states before that are ignored. After that, every call
        /// flips between ON and OFF whatever state is passed. TryUpdate makes the flip fail, rather
        /// than overwrite, when the value changed in the meantime.
        /// </summary>
        internal static void Enale_DisableRulesOnFQID(FQID currentCamera, DrawRulesState state)
        {
            if (!(currentCamera is null))
            {
                if (!Instance._RulesLookupUptable.ContainsKey(currentCamera))
                {
                    if (state == DrawRulesState.CLICK)
                    {
                        Instance._RulesLookupUptable.TryAdd(currentCamera, DrawRulesState.ON);
                    }
                }
                else
                {

                    if (Instance._RulesLookupUptable.TryGetValue(currentCamera, out DrawRulesState oldvalue))
                    {
                        if (oldvalue == DrawRulesState.ON)
                        {
                            Instance._RulesLookupUptable.TryUpdate(currentCamera, DrawRulesState.OFF, oldvalue);
                        }
                        else
                        {
                            Instance._RulesLookupUptable.TryUpdate(currentCamera, DrawRulesState.ON, oldvalue);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Edits the stored capability record in place. false turns object icons on. true turns
        /// them off, and also turns properties off when properties were on. Unknown cameras are
        /// ignored. The final addorupdateCapa inserts nothing, because the key already exists.
        /// </summary>
        internal static void setObjetsOnFQID(bool state, FQID currentCamera)
        {
            if (!(currentCamera is null))
            {
                BCA_Definition.ToolBarMessageData value = null;
                _cameraCapaLookUptable.TryGetValue(currentCamera, out value);
                if (value is null) { return; }

                if (state == false)
                {
                    value.hasObjects = true;
                }
                else if (state == true && value.hasProperties == true)
                {
                    value.hasObjects = false;
                    value.hasProperties = false;
                }
                else
                {
                    value.hasObjects = false;
                }
                addorupdateCapa(currentCamera, value);
            }
        }
        /// <summary>
        /// Same pattern for properties: false turns properties on, and also turns objects on when
        /// they were off; true turns only properties off. It relies entirely on the in-place edit
        /// and never calls addorupdateCapa.
        /// </summary>
        internal static void setObjetsPropOnFQID(bool state, FQID currentCamera)
        {
            if (!(currentCamera is null))
            {
                BCA_Definition.ToolBarMessageData value = null;
                _cameraCapaLookUptable.TryGetValue(currentCamera, out value);
                if (value is null) { return; }

                if (state == false && value.hasObjects == false)// disable metaIcon
                {
                    value.hasProperties = true;
                    value.hasObjects = true;
                }
                else if (state == false)
                {
                    value.hasProperties = true;
                }
                else
                {
                    value.hasProperties = false;
                }
            }
        }
        /// <summary>
        /// Posts a tracker command to the camera as a driver command. The literal 0 converts to the
        /// enum member with value 0. States other than the three tested post nothing.
        /// </summary>
        internal static void setTrackerStateBasedOnFQID(iTrackerState state, FQID currentCamera)
        {
            if (!(currentCamera is null))
            {
                if (state == 0)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("SET.OFF").getCmd("")
                    }), currentCamera);
                }
                else if (state == iTrackerState.AUTO)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("SET.AUTO").getCmd("")
                    }), currentCamera);
                }
                else if (state == iTrackerState.CLICK)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("SET.CLICK").getCmd("")
                    }), currentCamera);
                }
            }
        }

        /// <summary>
        /// Posts a capability query to the camera, with the camera id as SyncObject.
        /// </summary>
        internal static void Get_MicIlluminCapaOnFQID(FQID currentCamera)
        {
            if (!(currentCamera is null))
            {
                EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                {
                    Command = RcpCommand.IxdalinGetCommand,
                    Parameter = _RcpCommand.GetRcpCommand("MIC_ILLUMIN_CAPA").getCmd(""),
                    SyncObject = currentCamera
                }), currentCamera);
            }
        }

        /// <summary>
        /// Posts a camera type query to the camera, with the camera id as SyncObject.
        /// </summary>
        internal static void Get_CameraTypeOnFQID(FQID currentCamera)
        {
            if (!(currentCamera is null))
            {
                EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                {
                    Command = RcpCommand.IxdalinGetCommand,
                    Parameter = _RcpCommand.GetRcpCommand("GET_CAMERA_TYPE").getCmd(""),
                    SyncObject = currentCamera
                }), currentCamera);
            }
        }

        /// <summary>
        /// Posts a tracker status query to the camera, with the camera id as SyncObject.
        /// </summary>
        internal static void Get_iTrackerStatusFQID(FQID currentCamera)
        {
            if (!(currentCamera is null))
            {
                EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                {
                    Command = RcpCommand.IxdalinGetCommand,
                    Parameter = _RcpCommand.GetRcpCommand("GET.STATUS").getCmd(""),
                    SyncObject = currentCamera
                }), currentCamera);
            }
        }

        /// <summary>
        /// Takes PTZ support from the camera's configuration properties without asking the device.
        /// The result is true only when a PTZ property equals "Yes" ignoring case, so "yes" also
        /// counts. A null camera id gives false.
        /// </summary>
        internal static bool Get_PTZStatusFQID(FQID currentCamera)
        {
            if (!(currentCamera is null))
            {
                Item camera = Configuration.Instance.GetItem(currentCamera);

                if (camera.Properties.ContainsKey("PTZ") && (String.Compare(camera.Properties["PTZ"], "Yes", true) == 0))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps each wiper or washer state to a named driver command and posts it to the camera.
        /// ONE_SHOT is the only state that uses SendMessage instead of PostMessage and sets
        /// SyncObject, and it swallows any failure. States that are not listed send nothing.
        /// </summary>
        internal static void Enale_MicWiperOnFQID(FQID currentCamera, MicWiperStates state)
        {
            if (!(currentCamera is null))
            {
                if (state == MicWiperStates.OFF)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MICWIPER_OFF").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicWiperStates.ON)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MICWIPER_ON").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicWiperStates.INTERMITTENT)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MICWIPER_INTERMITTENT").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicWiperStates.ONE_SHOT)
                {
                    try
                    {
                        // Sent with SendMessage rather than posted. The surrounding catch keeps
                        // any exception from reaching the caller.
                        EnvironmentManager.Instance.SendMessage(new Message("Control.DriverCommand", new DriverCommandData()
                        {
                            Command = RcpCommand.IxdalinGetCommand,
                            Parameter = _RcpCommand.GetRcpCommand("MICWIPER_ONESHOT").getCmd(""),
                            SyncObject = currentCamera
                        }), currentCamera);
                    }
                    catch(Exception)
                    {
                        // silent
                    }
                }
                else if (state == MicWiperStates.OFF_WIPER_WASHER)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MICWIPER_WASHER_OFF").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicWiperStates.ON_WIPER_WASHER)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MICWIPER_WASHER_ON").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicWiperStates.OFF_ONLY_WASHER)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MIC_WASHER_OFF").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicWiperStates.ON_ONLY_WASHER)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MIC_WASHER_ON").getCmd("")
                    }), currentCamera);
                }
            }
        }
        /// <summary>
        /// Only the OFF and ON states map to commands. Any other state sends nothing.
        /// </summary>
        internal static void Enale_MicIlluminationWOnFQID(FQID currentCamera, MicIlluminationWhiteLightStates state)
        {
            if (!(currentCamera is null))
            {
                if (state == MicIlluminationWhiteLightStates.OFF)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MICWHITE_LIGHT_OFF").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicIlluminationWhiteLightStates.ON)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MICWHITE_LIGHT_ON").getCmd("")
                    }), currentCamera);
                }
            }
        }
        /// <summary>
        /// Each of the four IR states maps to its own named command. Only ON also sets SyncObject.
        /// </summary>
        internal static void Enale_MicIlluminationIROnFQID(FQID currentCamera, MicIlluminationIRStates state)
        {
            if (!(currentCamera is null))
            {
                if (state == MicIlluminationIRStates.OFF)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MIC_IR_OFF").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicIlluminationIRStates.ON)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MIC_IR_ON").getCmd(""),
                        SyncObject = currentCamera
                    }), currentCamera);
                }
                else if (state == MicIlluminationIRStates.AUTO)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MIC_IR_AUTO").getCmd("")
                    }), currentCamera);
                }
                else if (state == MicIlluminationIRStates.AUTO_COVERT)
                {
                    EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                    {
                        Command = RcpCommand.IxdalinGetCommand,
                        Parameter = _RcpCommand.GetRcpCommand("MIC_IR_AUTOCOVERT").getCmd("")
                    }), currentCamera);
                }
            }
        }

        /// <summary>
        /// Creates a playback source and a live source for the metadata item, rebuilds the viewer's
        /// camera entry around them, and then starts both. The live source is initialised inline
        /// before its events are hooked. The playback source's Init runs on a thread-pool thread,
        /// so the caller does not wait for it.
        /// </summary>
        public void installMetadataSource(Item metadataItem, FQID cameraFQID, ImageViewerAddOn imageViewerAddOn)
        {
            if (metadataItem is object)
            {
                var tmpReplayMetdataSource = new VideoOS.Platform.Data.MetadataPlaybackSource(metadataItem);
                var tmpLiveMetdataSource = new VideoOS.Platform.Live.MetadataLiveSource(metadataItem);

                if (tmpLiveMetdataSource is object)
                {
                    // An existing entry is replaced by a fresh camera object that carries both
                    // metadata sources. Any per-camera state held in the old object, such as
                    // counters or stored positions, is dropped, and the old object is released.
                    if (_cameraInfoLookUptable.ContainsKey(imageViewerAddOn))
                    {
                        BIT_CameraObj tmpCam = null;

                        var removeSuccess = _cameraInfoLookUptable.TryRemove(imageViewerAddOn, out tmpCam);
                        tmpCam?.Close();
                        BIT_CameraObj newCamObj = new BIT_CameraObj(cameraFQID);
                        newCamObj._metadataSource = tmpLiveMetdataSource;
                        newCamObj._metadataReplaySource = tmpReplayMetdataSource;
                        var addSucc = _cameraInfoLookUptable.AddOrUpdate(imageViewerAddOn, newCamObj, (key, existingVal) =>
                        {
                            if (existingVal != newCamObj)
                            {
                                existingVal = newCamObj;
                            }
                            return existingVal;
                        });
                        // AddOrUpdate returns the value now stored. A different value after a
                        // successful remove is logged.
                        if (!addSucc.Equals(newCamObj) && removeSuccess)
                        {
                            BIT_Logger.Log("Error Update not successful. Please check why");
                        }
                    }
                    else
                    {
                        // An entry made on this path gets both metadata sources too.
                        BIT_CameraObj tmpCam = new BIT_CameraObj(cameraFQID);
                        tmpCam._metadataSource = tmpLiveMetdataSource;
                        tmpCam._metadataReplaySource = tmpReplayMetdataSource;
                        // TryAdd leaves an entry added concurrently in place and returns false,
                        // which is not checked.
                        _cameraInfoLookUptable.TryAdd(imageViewerAddOn, tmpCam);
                    }

                    try
                    {
                        tmpLiveMetdataSource.Init();
                        // The lambda captures imageViewerAddOn, so OnLiveContentEvent knows which
                        // viewer each packet belongs to.
                        tmpLiveMetdataSource.LiveContentEvent += (sender, e) => OnLiveContentEvent(sender, e, imageViewerAddOn);
                        tmpLiveMetdataSource.LiveStatusEvent += OnLiveStatusEvent;                        
                    }
                    catch (Exception ex)
                    {
                        EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT, "BIT: Could not Init: " + ex.ToString());
                        tmpLiveMetdataSource = null; // Was causing an issue
                    }


                    // Queued whether or not the live source initialised. The playback source is
                    // already stored on the camera object before its Init finishes.
                    ThreadPool.QueueUserWorkItem(e => InitMetdataReplaySouceBackground(tmpReplayMetdataSource));

                }
            }
        }

        /// <summary>
        /// Thread-pool body that initialises the playback source and logs any failure to the client
        /// log.
        /// </summary>
        private void InitMetdataReplaySouceBackground(VideoOS.Platform.Data.MetadataPlaybackSource tmpReplayMetdataSource)
        {
            try
            {
                tmpReplayMetdataSource.Init();
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT, "BIT: Could not Init: " + ex.ToString());
                tmpReplayMetdataSource = null; // Was causing an issue
            }
        }



        /// <summary>
        /// Per-packet step for live and recorded metadata. For a viewer with a camera entry it
        /// finds the camera's configuration item once, extracts VCD bytes and feeds them to the
        /// decoder, and writes a changed world position back to the configuration. It then updates
        /// the toolbar by PTZ capability and tracker permission, and finally passes the decoder to
        /// processMetadataStream. Viewers without an entry are ignored.
        /// </summary>
        private void analyzeMetadataStream(MetadataLiveSource sender, VideoOS.Platform.Metadata.MetadataContent newContent, ImageViewerAddOn imageViewerAddOn)
        {
            BCA_Definition.ToolBarMessageData camera = null;
            if (_cameraInfoLookUptable.ContainsKey(imageViewerAddOn))
            {
                if (_cameraInfoLookUptable[imageViewerAddOn].CameraConfigItem is null)
                {
                    try
                    {
                        // The configuration item is found by searching the tree under the camera
                        // group folder for the viewer's camera name. The result is null when no
                        // camera has that name.
                        ConfigurationItem ci = _client.GetItem("/CameraGroupFolder");
                        if ((ci != null) && !ci.ChildrenFilled)
                        {
                            ci.Children = _client.GetChildItems(ci.Path);
                            ci.ChildrenFilled = true;

                            _cameraInfoLookUptable[imageViewerAddOn].CameraConfigItem = FindConfigForCamera(_client, ci.Children, imageViewerAddOn.CameraName);
                        }
                    }
                    catch (Exception)
                    {
                        // silent
                    }
                }
                var vcdDec = _cameraInfoLookUptable[imageViewerAddOn]._vcdDec;

                try
                {
                    bool isLastFrag = true;

                    // isLastFrag starts as true and may be changed by the extractor; it goes with
                    // the bytes to decodePacket.
                    byte[] vcData = Ixdalin_CommonPluginFiles.MetadataExtractor.GetVCData(newContent.GetMetadataString(), ref isLastFrag);
                    // A packet that yields no data counts toward a retry budget, and a packet with
                    // data resets it. On the sixth empty packet in a row, the viewer's recorded and
                    // live handlers are detached, the overlay is cleared and the live source is
                    // closed. The property-changed and close handlers stay attached.
                    if (vcData is null)
                    {
                        _cameraInfoLookUptable[imageViewerAddOn]._vcdDecoderetries = _cameraInfoLookUptable[imageViewerAddOn]._vcdDecoderetries + 1;
                        if (_cameraInfoLookUptable[imageViewerAddOn]._vcdDecoderetries > 5)
                        {
                            BIT_CameraObj tmpobj = _cameraInfoLookUptable[imageViewerAddOn];
                            imageViewerAddOn.RecordedImageReceivedEvent -= ImageViewerAddOn_RecordedImageReceivedEvent;
                            imageViewerAddOn.StartLiveEvent -= ImageViewerAddOn_StartLiveEvent;
                            imageViewerAddOn.StopLiveEvent -= ImageViewerAddOn_StopLiveEvent;
                            ClearCurrentOverlay(imageViewerAddOn, tmpobj);
                            tmpobj._metadataSource.Close();


                            return;
                        }
                    }
                    else
                    {
                        _cameraInfoLookUptable[imageViewerAddOn]._vcdDecoderetries = 0;
                    }
                    // A false result from decodePacket ends processing of this packet, with no
                    // toolbar or overlay update.
                    if (!vcdDec.decodePacket(vcData,isLastFrag)) return;
               

                    // The position write-back needs a configuration item, a known current
                    // position, and a new position that differs by != and has m_isWCS set.
                    if ((_cameraInfoLookUptable[imageViewerAddOn].CameraConfigItem is object) && (_cameraInfoLookUptable[imageViewerAddOn].CurrentCamPos != null)) 
                    {
                        if ((vcdDec.getCameraPos() != _cameraInfoLookUptable[imageViewerAddOn].CurrentCamPos) && vcdDec.getCameraPos().m_isWCS)
                        {
                            _cameraInfoLookUptable[imageViewerAddOn].CurrentCamPos = vcdDec.getCameraPos();
                            VCDCamPos tmpPos = _cameraInfoLookUptable[imageViewerAddOn].CurrentCamPos;

                            foreach (VideoOS.ConfigurationAPI.Property prop in _cameraInfoLookUptable[imageViewerAddOn].CameraConfigItem.Properties)
                            { 
                                if (prop.Key == "GisPoint")
                                {
                                   // The point is written as longitude then latitude, with two
                                   // decimals and a decimal point whatever the locale, for
                                   // example "POINT (12.35 48.10)".
                                   prop.Value = string.Format(CultureInfo.InvariantCulture, "POINT ({0:0.00} {1:0.00})", tmpPos.m_longitude, tmpPos.m_latitude);
                                }

                                if (prop.Key == "CoverageDirection")
                                {                               
                                        prop.Value = string.Format(CultureInfo.InvariantCulture, "{0:0.0}", tmpPos.m_panAngle/180 - 1);
                                }
                            }
                            try
                            {
                                // The changed item is validated first. A valid item is saved with
                                // SetItem; otherwise the first validation error is shown in a
                                // message box. An exception while saving shows a message box too.
                                VideoOS.ConfigurationAPI.ValidateResult validateResult = _client.ValidateItem(_cameraInfoLookUptable[imageViewerAddOn].CameraConfigItem);
                                if (validateResult.ValidatedOk)
                                {
                                    _client.SetItem(_cameraInfoLookUptable[imageViewerAddOn].CameraConfigItem);
                                }
                                else
                                {
                                    if (validateResult.ErrorResults.Any())
                                    {
                                        System.Windows.Forms.MessageBox.Show(validateResult.ErrorResults[0].ErrorText, "Entry Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {

                                System.Windows.Forms.MessageBox.Show(("Unable to Save:" + ex.Message));
                            }

                        }
                    }


                    
                    // Capability lookup by camera id. When there is no record yet, an empty one is
                    // stored and the packet stops here, so the first packet of each camera is
                    // never drawn.
                    if (_cameraCapaLookUptable.Count != 0)
                    {
                        if (_cameraCapaLookUptable.ContainsKey(imageViewerAddOn.CameraFQID))
                        {
                            _cameraCapaLookUptable.TryGetValue(imageViewerAddOn.CameraFQID, out camera);
                        }
                    }
                    if (camera is null)
                    {
                        camera = new BCA_Definition.ToolBarMessageData();
                        addorupdateCapa(imageViewerAddOn.CameraFQID, camera);
                        return;
                    }


                    bool tmpPermission = false;
                    BIT_CameraObj obj = _cameraInfoLookUptable[imageViewerAddOn];
                    // A PTZ capability marks the camera object as PTZ. Nothing here sets it back.
                    if(camera.hasPtz)
                    {
                        obj.IsPTZ = PTZmode.IS_PTZ;
                    }

                    if (_cameraInfoLookUptable is object && _cameraInfoLookUptable.ContainsKey(imageViewerAddOn))
                    {
                        tmpPermission = _cameraInfoLookUptable[imageViewerAddOn].HasITrackerPersmission();
                    }

                    // Toolbar choice: a PTZ camera with tracker permission is enabled with tracker
                    // support, a PTZ camera without permission gets the tracker-less message, and
                    // a non-PTZ camera also goes through EnableToolBar. Each case sends the
                    // decoder's current tracker mode, and nothing goes out outside live or
                    // playback mode.
                    if (camera.hasPtz && tmpPermission)
                    {
                        EnableToolBar(imageViewerAddOn, vcdDec.getAutoTrackerMode());
                    }
                    else if (camera.hasPtz && !tmpPermission)
                    {
                        DisableToolBar(imageViewerAddOn, vcdDec.getAutoTrackerMode());
                    }
                    else
                    {
                        EnableToolBar(imageViewerAddOn, vcdDec.getAutoTrackerMode());
                    }
                }
                catch (Exception ex)
                {
                    // Any failure above is logged, and the packet is not drawn.
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_VCDDEC,
                        "BIT: Cannot convert to base 64 " + ex.ToString());
                    return;
                }

                // Drawing uses the decoder state that decodePacket just updated.
                processMetadataStream(sender, newContent.GetMetadataStream(), vcdDec, imageViewerAddOn);
            }
        }

        /// <summary>
        /// Depth-first search of the configuration tree for a Camera item whose display name equals
        /// the given name. Children are fetched as the search descends. Items whose children are
        /// already filled are skipped, together with their whole subtree. A failed fetch ends the
        /// entire search with null.
        /// </summary>
        private ConfigurationItem FindConfigForCamera(IConfigurationService client, ConfigurationItem[] children, string cameraName)
        {
            foreach (var child in children)
            {
                if ((child != null) && !child.ChildrenFilled)
                {
                    try
                    {
                        child.Children = client.GetChildItems(child.Path);
                        child.ChildrenFilled = true;
                        if ( (child.ItemType == "Camera" && child.DisplayName == cameraName))
                        {
                            return child;
                        }
                    }
                    catch
                    {
                        return null;
                    }
                    ConfigurationItem ret = FindConfigForCamera(client, child.Children, cameraName);
                    if (ret != null)
                        return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as FindConfigForCamera, but it matches items of type Hardware.
        /// </summary>
        private ConfigurationItem FindConfigForHardware(IConfigurationService client, ConfigurationItem[] children, string cameraName)
        {
            foreach (var child in children)
            {
                if ((child != null) && !child.ChildrenFilled)
                {
                    try
                    {
                        child.Children = client.GetChildItems(child.Path);
                        child.ChildrenFilled = true;
                        if ((child.ItemType == "Hardware" && child.DisplayName == cameraName))
                        {
                            return child;
                        }
                    }
                    catch
                    {
                        return null;
                    }
                    ConfigurationItem ret = FindConfigForHardware(client, child.Children, cameraName);
                    if (ret != null)
                        return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Conversion factors between radians and degrees.
        /// </summary>
        private const double Rad2Deg = 180.0 / Math.PI;
        private const double Deg2Rad = Math.PI / 180.0;

        /// <summary>
        /// Direction from start to end in degrees, measured counter-clockwise with the screen's y
        /// axis flipped. From (0,0) to (10,-10) it gives 45.
        /// </summary>
        private double Angle(Point start, Point end)
        {
            return Math.Atan2(start.Y - end.Y, end.X - start.X) * Rad2Deg;
        }
        /// <summary>
        /// The same direction as Angle, in radians. FindNodes uses it with Math.Sin, Math.Cos and
        /// RotateTransform.
        /// </summary>
        private double AngleB(Point start, Point end)
        {
            return Math.Atan2(start.Y - end.Y, end.X - start.X);
        }
        /// <summary>
        /// Places one arrowhead at the midpoint of each segment of the polyline and rotates it to
        /// follow the segment. Route and line arrows use different path data, and their base
        /// rotations for direction "2" are opposite. Only directions "1" and "2" add arrows. A rule
        /// other than Route or Line returns null when the polyline has at least one segment.
        /// </summary>
        private List<Path> DrawArrows(ImageViewerAddOn imageViewerAddOn, Polyline points, string dir, string rule)
        {
            List<Path> listPath = new List<Path>();

            // A polyline with n points has n−1 segments, so three points give two arrows.
            for (int indexLine = 0; indexLine < points.Points.Count - 1; indexLine++)
            {
                //Instantiate a new arrow (line with arrowhead)
                Path arrowhead = new Path();

                double Y = 0.0;
                double X = 0.0;

                arrowhead.Fill = Brushes.Red;
                arrowhead.Stroke = Brushes.Black;
                arrowhead.StrokeThickness = 0.75;
                int rotationAngles;//Rotation screen needed
                double fAngle = 0.0;
                if (rule == "Route")
                {
                    // Route arrowhead shape. The route base rotation is 360 for direction "2" and
                    // 180 otherwise.
                    arrowhead.Data = Geometry.Parse("F1M10.7631132666884,-0.588585434812266L-9.95166538568506,-14.8746396778284C-10.1709563183154,-15.0253575500923 -10.4552487977514,-15.0410722097596 -10.6895400873368,-14.9189264459818 -10.9245456796345,-14.7953520767797 -11.0716920383375,-14.5524891546484 -11.0716920383375,-14.2867685457283L-11.0716920383375,14.285339940304C-11.0716920383375,14.5510605492241 -10.9245456796345,14.7946377740675 -10.6895400873368,14.9182121432696 -10.5852518913628,14.9724991493931 -10.4709634574187,14.9996426524548 -10.3573893261867,14.9996426524548 -10.2152430864687,14.9996426524548 -10.0738111494629,14.9567844897258 -9.95166538568506,14.8732110724041L10.7631132666884,0.587156829387967C10.9566893016812,0.453582222215765 11.0716920383375,0.234291289585467 11.0716920383375,-0.000714302712149006 11.0716920383375,-0.235719895009765 10.9559749989691,-0.455010827640065 10.7631132666884,-0.588585434812266z");
                    if (dir == "2")
                    {
                        rotationAngles = 360;
                    }
                    else
                        rotationAngles = 180;
                }
                else if (rule == "Line")
                {
                    // Line arrowhead shape. The line base rotation is 180 for direction "2" and
                    // 360 otherwise.
                    arrowhead.Data = Geometry.Parse("F1M24.772119140625,20.7326171875L24.771630859375,20.7326171875C23.10791015625,17.318701171875 20.319091796875,12.477587890625 17.857861328125,8.207177734375 16.568994140625,5.96923828125 15.35185546875,3.856396484375 14.471923828125,2.251171875 14.056884765625,1.493310546875 13.319384765625,1.041650390625 12.499462890625,1.041650390625 11.679541015625,1.041650390625 10.942041015625,1.493310546875 10.527001953125,2.251171875 9.647607421875,3.856396484375 8.4314453125,5.9671875 7.143603515625,8.203125 4.681884765625,12.4755859375 1.892578125,17.317724609375 0.227880859375,20.7326171875 0.076806640625,21.043896484375 0,21.3724609375 0,21.7091796875 0,22.94921875 1.00146484375,23.958349609375 2.232861328125,23.958349609375L12.5,23.956298828125 22.767138671875,23.958349609375C23.99853515625,23.958349609375 25,22.94921875 25,21.7091796875 25,21.3724609375 24.923193359375,21.043896484375 24.772119140625,20.7326171875z");
                    if (dir == "2")
                    {
                        rotationAngles = 180;
                    }
                    else
                        rotationAngles = 360;
                }
                else
                    return null;
                if (points.Points.Count > 1)
                {
                    //Set the trigonomentry to mid calculate the middle point
                    Y = (points.Points[indexLine].Y + points.Points[indexLine + 1].Y);
                    X = (points.Points[indexLine].X + points.Points[indexLine + 1].X);
                    // The arrow's canvas origin is the segment midpoint; points (0,0) and (100,50)
                    // place it at (50,25).
                    Canvas.SetTop(arrowhead, Y / 2);
                    Canvas.SetLeft(arrowhead, X / 2);
                    // Calculate the angle of the line and rotate to match later
                    if (points.Points.Count > 1)
                    {
                        // The angle is taken from the segment's end back to its start and
                        // subtracted from the base rotation. A segment from (0,0) to (100,0) gives
                        // 180, so a route arrow with direction "1" is rotated by 180 − 180 = 0.
                        fAngle = Angle(points.Points[indexLine + 1], points.Points[indexLine]);
                    }
                }
                // Both directions build the same transform. The direction has already taken effect
                // through the base rotation.
                if (dir == "1")
                {
                    RotateTransform rotateTransform2 = new RotateTransform(rotationAngles - fAngle);

                    arrowhead.RenderTransform = rotateTransform2;

                    listPath.Add(arrowhead);

                }
                else if (dir == "2")
                {
                    RotateTransform rotateTransform2 = new RotateTransform(rotationAngles - fAngle);

                    arrowhead.RenderTransform = rotateTransform2;

                    listPath.Add(arrowhead);
                }
            }
            return listPath;
        }

        private Polygon FindNodes(ImageViewerAddOn imageViewerAddOn, Polyline points, List<string> m_primitiveDistance, string rule, int width, int height)
        {
            Polygon polygon = new Polygon();
            double angleRot = 0.0;
            for (int indexLine = 0; indexLine < points.Points.Count - 1; indexLine++)
            {
                if (points.Points.Count > 1)
                {
                    if (points.Points.Count > 1)
                    {
                        angleRot = AngleB(points.Points[indexLine + 1], points.Points[indexLine]);
                    }
                }
                else
                    return polygon;

                // Distances are fractions of image height: "0.05" on a 600-pixel-high image gives
                // 30 pixels.
                var distStart = Convert.ToDouble(m_primitiveDistance[indexLine]) * height;
                var distnext = Convert.ToDouble(m_primitiveDistance[indexLine + 1]) * height;
                //If line is last not cal
                if (indexLine + 1 == points.Points.Count - 1)

                {
                    // Last segment: points are added for both its start node and its end node, so
                    // the forward side ends at the route's final node.
                    Point newPoint1;
                    if (points.Points.Count > 2)
                    {
                        // With more than two nodes, the start of the last segment is an interior
                        // node. It is placed by rotation about the image centre, like the interior
                        // branch below.
                        var angle1 = AngleB(points.Points[indexLine - 1], points.Points[indexLine]);
                        var angle2 = AngleB(points.Points[indexLine], points.Points[indexLine + 1]);
                        var offset = 1.0;
                        // offset becomes the angle difference in radians only when one angle is
                        // above 90 degrees and the other below. Otherwise it stays 1.
                        if ((angle2 * Rad2Deg) > 90 && (angle1 * Rad2Deg) < 90)
                        {
                            offset = angle2 - angle1;
                        }
                        else if ((angle1 * Rad2Deg) > 90 && (angle2 * Rad2Deg) < 90)
                        {
                            offset = angle1 - angle2;
                        }
                        else offset = 1.0;

                        if ((angle2 * Rad2Deg) > 90)
                        {
                            RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((angle2 - angle1), width / 2, height / 2);
                            newPoint1 = rotateTransform.Transform(new Point(((points.Points[indexLine].X) - (offset * distStart)), (points.Points[indexLine].Y)));
                        }
                        else
                        {
                            RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((-angle2 - angle1), width / 2, height / 2);
                            newPoint1 = rotateTransform.Transform(new Point(((points.Points[indexLine].X) - (distStart)), (points.Points[indexLine].Y - (distStart))));

                        }
                    }
                    else
                        newPoint1 = new Point(Convert.ToInt32(points.Points[indexLine].X + (distStart * Math.Sin(angleRot))), Convert.ToInt32(points.Points[indexLine].Y + (distStart * Math.Cos(angleRot))));
                    polygon.Points.Add(newPoint1);

                    Point newPoint2 = new System.Windows.Point(Convert.ToInt32(points.Points[indexLine + 1].X + (distnext * Math.Sin(angleRot))), Convert.ToInt32(points.Points[indexLine + 1].Y + (distnext * Math.Cos(angleRot))));
                    polygon.Points.Add(newPoint2);
                }
                else if (indexLine > 0)
                {
                    // Interior node that does not start the last segment: it adds one point,
                    // rotated about the image centre by a combination of its two segment angles.
                    var angle1 = AngleB(points.Points[indexLine - 1], points.Points[indexLine]);
                    var angle2 = AngleB(points.Points[indexLine], points.Points[indexLine + 1]);
                    var offset = 1.0;
                    if ((angle2 * Rad2Deg) > 90 && (angle1 * Rad2Deg) < 90)
                    {
                        offset = angle2 - angle1;
                    }
                    else if ((angle1 * Rad2Deg) > 90 && (angle2 * Rad2Deg) < 90)
                    {
                        offset = angle1 - angle2;
                    }
                    else offset = 1.0;

                    if ((angle2 * Rad2Deg) > 90)
                    {
                        RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((angle2 - angle1), width / 2, height / 2);
                        Point newPoint2 = rotateTransform.Transform(new Point(((points.Points[indexLine].X) - (offset * distStart)), (points.Points[indexLine].Y)));
                        polygon.Points.Add(newPoint2);
                    }
                    else
                    {
                        RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((-angle2 - angle1), width / 2, height / 2);
                        Point newPoint2 = rotateTransform.Transform(new Point(((points.Points[indexLine].X) - (distStart)), (points.Points[indexLine].Y - (distStart))));
                        polygon.Points.Add(newPoint2);

                    }
                }
                else
                {
                    // First node: it is pushed by distance × sin and distance × cos of the segment
                    // angle. A left-to-right horizontal first segment has angle π, so with 30
                    // pixels the point moves 30 pixels up and not sideways.
                    Point newPoint2 = new System.Windows.Point(Convert.ToInt32(points.Points[indexLine].X + (distStart * Math.Sin(angleRot))), Convert.ToInt32(points.Points[indexLine].Y + (distStart * Math.Cos(angleRot))));
                    polygon.Points.Add(newPoint2);
                }

            }
            //Second loop---------------------------

            for (int indexLine = points.Points.Count - 1; indexLine > 0; indexLine--)
            {
                // Backward pass from the last node down to index 1. Angles come from the reversed
                // segments and offsets are subtracted, which puts these points on the opposite
                // side from the forward pass.
                var angleRot1 = 0.0;
                if (points.Points.Count > 1)
                {
                    if (points.Points.Count > 1)
                    {
                        angleRot1 = AngleB(points.Points[indexLine], points.Points[indexLine - 1]);
                    }
                }
                var distStart = Convert.ToDouble(m_primitiveDistance[indexLine]) * height;
                var distnext = Convert.ToDouble(m_primitiveDistance[indexLine - 1]) * height;

                //IF is END
                if (indexLine == points.Points.Count - 1)//Last line
                {
                    // At the last node the mirrored end point is added first, then the point for
                    // the node before it.
                    Point newPoint1 = new System.Windows.Point(Convert.ToInt32(points.Points[indexLine].X - (distStart * Math.Sin(angleRot1))), Convert.ToInt32(points.Points[indexLine].Y - (distStart * Math.Cos(angleRot1))));
                    polygon.Points.Add(newPoint1);
                    if (points.Points.Count > 2)// Last line of 3 points
                    {
                        double angle2B = AngleB(points.Points[indexLine - 1], points.Points[indexLine]);
                        double angle1B = AngleB(points.Points[indexLine - 2], points.Points[indexLine - 1]);
                        var offset = 1.0;
                        if ((angle1B * Rad2Deg) > 90)
                        {
                            offset = (angle1B);
                        }
                        else if ((angle2B * Rad2Deg) > 90)
                        {
                            offset = (angle2B);
                        }
                        else offset = 1.0;

                        if ((angle2B * Rad2Deg) > 90)
                        {
                            RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((angle2B + angle1B), width / 2, height / 2);
                            Point newPoint2 = rotateTransform.Transform(new Point(((points.Points[indexLine - 1].X) + (offset * distStart)), (points.Points[indexLine - 1].Y)));
                            polygon.Points.Add(newPoint2);
                        }
                        else
                        {
                            RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((angle2B + angle1B), width / 2, height / 2);
                            Point newPoint2 = rotateTransform.Transform(new Point(((points.Points[indexLine - 1].X) + (distStart)), (points.Points[indexLine - 1].Y + (distStart))));
                            polygon.Points.Add(newPoint2);

                        }
                    }
                    else  // last line of 2 points 
                    {
                        Point newPoint2 = new Point((Convert.ToInt32(points.Points[indexLine - 1].X - (distnext * Math.Sin(angleRot1)))), (Convert.ToInt32(points.Points[indexLine - 1].Y - (distnext * Math.Cos(angleRot1)))));
                        polygon.Points.Add(newPoint2);
                    }
                }
                else if (indexLine > 1)
                { // Last Node 
                    // Interior node on the way back: one point, rotated about the image centre by
                    // the sum of the two segment angles.
                    double angle2B = AngleB(points.Points[indexLine - 1], points.Points[indexLine]);
                    double angle1B = AngleB(points.Points[indexLine - 2], points.Points[indexLine - 1]);
                    var offset = 1.0;
                    if ((angle1B * Rad2Deg) > 90)
                    {
                        offset = (angle1B);
                    }
                    else if ((angle2B * Rad2Deg) > 90)
                    {
                        offset = (angle2B);
                    }
                    else offset = 1.0;

                    if ((angle1B * Rad2Deg) > 90)
                    {
                        RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((angle2B + angle1B), width / 2, height / 2);
                        Point newPoint2 = rotateTransform.Transform(new Point(((points.Points[indexLine - 1].X) + (offset * distnext)), (points.Points[indexLine - 1].Y)));
                        polygon.Points.Add(newPoint2);
                    }
                    else
                    {
                        RotateTransform rotateTransform = new System.Windows.Media.RotateTransform((angle2B + angle1B), width / 2, height / 2);
                        Point newPoint2 = rotateTransform.Transform(new Point(((points.Points[indexLine - 1].X) + (distnext)), (points.Points[indexLine - 1].Y + (distnext))));
                        polygon.Points.Add(newPoint2);

                    }
                }
                else
                {
                    // At index 1 the point mirrors the first node, which closes the outline near
                    // where the forward pass began.
                    Point newPoint2 = new Point(Convert.ToInt32(points.Points[indexLine - 1].X - (distnext * Math.Sin(angleRot1))), Convert.ToInt32(points.Points[indexLine - 1].Y - (distnext * Math.Cos(angleRot1))));
                    polygon.Points.Add(newPoint2);
                }
            }

            // With n ≥ 2 nodes the polygon holds 2n points, for example six for a three-node
            // route. With fewer than two nodes it is empty. WPF closes the shape from the last
            // point back to the first.
            return polygon;
        }
        /// <summary>
        /// Reads objects, counters and rules from the decoder, stores the dome status and tracker
        /// state on the camera object, and draws. updateNeeded is true only when the tracker state
        /// changed since the previous packet, so DrawOverlay resends the toolbar only on a change.
        /// A viewer without a camera object is not drawn.
        /// </summary>
        private void processMetadataStream(MetadataLiveSource sender, VideoOS.Platform.Metadata.MetadataStream str, CVCDDecoder vcd, ImageViewerAddOn imageViewerAddOn)
        {
            IDictionary<UInt32, VCDObject> vcdObject = vcd.getObjects();
            IDictionary<byte, VCDCounter> vcdCounters = vcd.getCounters();
            IDictionary<byte, VCDRuleSetup> vcdRuleSetup = vcd.getRules();

            BIT_CameraObj camObj;
            _cameraInfoLookUptable.TryGetValue(imageViewerAddOn, out camObj);
            var updateNeeded = false;
            if (camObj != null)
            {
                camObj.DomeStatus = vcd.getDomeStatus();
                // get tracker status
                EVCD_TrackerState tracker = vcd.getAutoTrackerMode();
                if (tracker != camObj.TrackerState)
                {
                    updateNeeded = true;
                }
                camObj.TrackerState = tracker;

                DrawOverlay(imageViewerAddOn, vcdObject, vcdCounters, camObj, vcdRuleSetup, updateNeeded);

            }
        }
        /// <summary>
        /// Runs the drawing on the UI thread by re-invoking itself through the first open WinForms
        /// form; with no open form nothing is drawn. On the UI thread it updates the status icon,
        /// adds rule shapes when rules are ON, one set of shapes per decoded object, and the
        /// counter labels. It then replaces the layer content in a single
        /// ActiveElementsOverlayUpdate call.
        /// </summary>
        private void DrawOverlay(ImageViewerAddOn imageViewerAddOn, IDictionary<UInt32, VCDObject> vcdObjects, IDictionary<byte, VCDCounter> vcdCounters, BIT_CameraObj camerObject, IDictionary<byte, VCDRuleSetup> vcdRuleSetup, bool updateNeeded)
        {
            if (System.Windows.Forms.Application.OpenForms.Count > 0)
            {
                if (System.Windows.Forms.Application.OpenForms[0].InvokeRequired)
                {
                    // Invoke runs DrawOverlay again on the form's thread with the same arguments
                    // and blocks until it returns. That second call takes the else branch.
                    System.Windows.Forms.Application.OpenForms[0].Invoke(new DrawOverlayDelegate(DrawOverlay), new object[] { imageViewerAddOn, vcdObjects, vcdCounters, camerObject, vcdRuleSetup, updateNeeded });
                }
                else
                {
                    // The status icon is handled only when the decoder reports a dome status other
                    // than NOTAVAILABLE.
                    if (camerObject.DomeStatus != EVCD_DomeStatus.NOTAVAILABLE)
                    {
                        if (updateNeeded && ((camerObject.TrackerState != EVCD_TrackerState.OFF) && camerObject.HasITrackerPersmission()))
                        {
                            EnableToolBar(imageViewerAddOn, camerObject.TrackerState);
                        }
                        unifiedIconOverlay(imageViewerAddOn, camerObject.TrackerState, camerObject.DomeStatus);
                    }
                    // Indexes the camera object's reusable shape, trajectory and out-of-bounds
                    // arrays, one slot per object in enumeration order. It advances even for
                    // objects whose drawing failed.
                    int primitiveCounter = 0;
                    List<FrameworkElement> shapes = new List<FrameworkElement>();
                    // A camera whose rules are switched ON gets them drawn under its objects.
                    if (_RulesLookupUptable.TryGetValue(imageViewerAddOn.CameraFQID, out DrawRulesState rulesState) && rulesState == DrawRulesState.ON)
                    {
                        shapes.AddRange(ReadConfig(vcdRuleSetup, imageViewerAddOn, camerObject));
                    }
                    foreach (KeyValuePair<UInt32, VCDObject> vcdObject in vcdObjects)
                    {
                        VCDObject obj = vcdObject.Value;
                        try
                        {
                            int imageWidth = imageViewerAddOn.PaintSize.Width;
                            int imageHeight = imageViewerAddOn.PaintSize.Height;

                            //Off Screen width & height
                            int offWidth = Convert.ToInt32(0.03 * imageWidth);
                            // Out-of-view markers measure 3% of the paint size; 1920×1080 gives
                            // 58×32 pixels.
                            int offHeight = Convert.ToInt32(0.03 * imageHeight);

                            if (obj.m_isInView)
                            {
                                camerObject._shapes[primitiveCounter].Points.Clear();
                                camerObject._shapes[primitiveCounter].Tag = obj.m_objectId.ToString();
                                // The icon anchor is the top-left of the bounding box scaled to
                                // pixels. A negative left or top falls back to the right or bottom
                                // edge.
                                double bbX = obj.m_bbLeft * imageWidth;
                                double bbY = obj.m_bbTop * imageHeight;
                                if (bbX < 0)
                                {
                                    bbX = obj.m_bbRight * imageWidth;
                                }
                                if (bbY < 0)
                                {
                                    bbY = obj.m_bbBottom * imageHeight;
                                }
                                foreach (KeyValuePair<Double, Double> pairs in obj.getShape())
                                {
                                    // Outline points are clamped to the image like rule points.
                                    camerObject._shapes[primitiveCounter].Points.Add(new Point(Convert.ToInt32(Math.Min(Math.Max(pairs.Key, 0), 1) * imageWidth),
                                    Convert.ToInt32(Math.Min(Math.Max(pairs.Value, 0), 1) * imageHeight)));
                                }

                                BCA_Definition.ToolBarMessageData cameraCapa = null;
                                _cameraCapaLookUptable.TryGetValue(imageViewerAddOn.CameraFQID, out cameraCapa);
                                {
                                    // A camera without a capability record ends the whole draw at
                                    // this point, so the layer is not updated for this packet.
                                    if (cameraCapa is null) { return; }
                                }
                                // Class icons need object display on in the capability record, the
                                // plugin enabled and category permission. SmallObject and Unknown
                                // both use the unknown icon, an empty class draws no icon, and the
                                // icon is 4% of the paint height wide.
                                if (cameraCapa.hasObjects && BIT_OptionsDialogPlugin.EnablePlugin && camerObject.HasCatPersmission())
                                {
                                    if (obj.m_class == "SmallObject" || obj.m_class == "Unknown")
                                    {
                                        shapes.Add(CreateObjectClassFlag("unknown", bbX, bbY, imageHeight * 0.04));
                                    }
                                    else if (obj.m_class != "")
                                    {
                                        shapes.Add(CreateObjectClassFlag(obj.m_class, bbX, bbY, imageHeight * 0.04));//iconHeight
                                    }
                                }

                                //Plot traj
                                camerObject._trajectory[primitiveCounter].Points.Clear();
                                foreach (KeyValuePair<Double, Double> pairs in obj.getTrajectory())
                                {
                                    // Trajectory points are scaled without clamping, so points
                                    // outside 0..1 land off the image.
                                    camerObject._trajectory[primitiveCounter].Points.Add(new Point(Convert.ToInt32(pairs.Key * imageWidth),
                                    Convert.ToInt32(pairs.Value * imageHeight)));
                                }
                                // Trajectories always use the object-trace colour, the same colour
                                // as rules.
                                camerObject._trajectory[primitiveCounter].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                camerObject._trajectory[primitiveCounter].UseLayoutRounding = true;

                                // Stroke colour precedence: thermal objects use the thermal alarm
                                // or thermal colour; otherwise the Flame and Smoke classes win
                                // over the alarm state; all other objects use the alarm or regular
                                // colour.
                                if (obj.m_isThermal)
                                {
                                    if (obj.m_isAlarming)
                                    {
                                        camerObject._shapes[primitiveCounter].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorThermalAlarmObject.R, _colorThermalAlarmObject.G, _colorThermalAlarmObject.B) };
                                    }
                                    else
                                    {
                                        camerObject._shapes[primitiveCounter].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorThermalObject.R, _colorThermalObject.G, _colorThermalObject.B) };
                                    }
                                }
                                else
                                {
                                    if (obj.m_class == "Flame")
                                    {
                                        camerObject._shapes[primitiveCounter].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorFireObject.R, _colorFireObject.G, _colorFireObject.B) };
                                    }
                                    else if (obj.m_class == "Smoke")
                                    {
                                        camerObject._shapes[primitiveCounter].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorSmokeObject.R, _colorSmokeObject.G, _colorSmokeObject.B) };
                                    }
                                    else
                                    {
                                        if (obj.m_isAlarming)
                                        {
                                            camerObject._shapes[primitiveCounter].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorAlarmObject.R, _colorAlarmObject.G, _colorAlarmObject.B) };
                                        }
                                        else
                                        {
                                            camerObject._shapes[primitiveCounter].Stroke = new SolidColorBrush() { Color = Color.FromRgb(_colorRegularObject.R, _colorRegularObject.G, _colorRegularObject.B) };
                                        }
                                    }
                                }
                                // Tracked objects get a dash pattern of 4 on and 2 off, in units
                                // of stroke thickness. Because the shape is reused, an untracked
                                // object has its dash list cleared so an earlier dash does not
                                // carry over.
                                if (obj.m_isTracked)
                                {
                                    camerObject._shapes[primitiveCounter].StrokeDashArray = new DoubleCollection() { 4.0, 2.0 };
                                }
                                else if (camerObject._shapes[primitiveCounter].StrokeDashArray != null)
                                {
                                    camerObject._shapes[primitiveCounter].StrokeDashArray.Clear();
                                }
                                shapes.Add(camerObject._shapes[primitiveCounter]);
                                shapes.Add(camerObject._trajectory[primitiveCounter]);
                            }
                            else
                            {
                                //Set OOB
                                camerObject._outOfBoundsMarker[primitiveCounter].Stroke = Brushes.AntiqueWhite;
                                camerObject._outOfBoundsMarker[primitiveCounter].Fill = new SolidColorBrush() { Opacity = 0.5, Color = Color.FromRgb(_colorOOB.R, _colorOOB.G, _colorOOB.B) };
                                camerObject._outOfBoundsMarker[primitiveCounter].HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                                camerObject._outOfBoundsMarker[primitiveCounter].VerticalAlignment = VerticalAlignment.Center;
                                camerObject._outOfBoundsMarker[primitiveCounter].Width = offWidth;
                                camerObject._outOfBoundsMarker[primitiveCounter].Height = offHeight;
                                if (obj.m_traj.Count > 0)
                                {
                                    var centreOffsetY = obj.m_shape[0].Value - 0.5;
                                    var centreOffsetX = obj.m_shape[0].Key - 0.5;
                                    // Atan2 of the offsets from the image centre (0.5, 0.5) gives
                                    // degrees in screen orientation, shifted into 0..359. A first
                                    // shape point at (1.0, 0.5) gives 0, and one at (0.5, 1.0)
                                    // gives 90, below the centre.
                                    var finalAngle = Convert.ToInt32(Math.Atan2(centreOffsetY, centreOffsetX) * Rad2Deg);
                                    if (finalAngle < 0)
                                        finalAngle += 360;

                                    int marY, marX;
                                    // Right edge for angles above 315 or up to 45. Example on
                                    // 1920×1080 with a 58×32 marker: angle 0 gives marX = 1862 and
                                    // marY = 1080/90 × 45 = 540, the middle of the right edge.
                                    if (finalAngle > 315 || finalAngle <= 45)
                                    {
                                        marX = imageWidth - offWidth; //Back positive values --> 90 plus
                                        if (finalAngle > 315)
                                            marY = Math.Max(Convert.ToInt32((Convert.ToDouble(imageHeight) / 90) * Convert.ToDouble(finalAngle - 315)), 0);
                                        else
                                            marY = Math.Max(Convert.ToInt32((Convert.ToDouble(imageHeight) / 90) * Convert.ToDouble(finalAngle + 45)), 0);
                                    }

                                    else if (finalAngle > 45 && finalAngle <= 135)
                                    {
                                        // Bottom edge for angles from 46 to 135, with x moving
                                        // leftward as the angle grows. At 90 on a 1920-wide image:
                                        // 1920 − 960 − 29 = 931.
                                        marY = imageHeight - offHeight; //Back positive values --> 180 plus
                                        marX = Math.Max(imageWidth - Convert.ToInt32((Convert.ToDouble(imageWidth) / 90) * Convert.ToDouble(finalAngle - 45)) - (offWidth / 2), 0);
                                    }
                                    else if (finalAngle > 135 && finalAngle <= 225)
                                    {
                                        // Left edge for angles from 136 to 225, with y moving
                                        // upward as the angle grows.
                                        marX = 0; //Back positive values --> 270 plus
                                        marY = Math.Max(imageHeight - Convert.ToInt32((Convert.ToDouble(imageHeight) / 90) * Convert.ToDouble(finalAngle - 135)), 0);
                                    }
                                    else //225 al 360
                                    {
                                        // Top edge for the remaining angles, with x moving
                                        // rightward as the angle grows.
                                        marY = 0; //Back positive values --> 360 plus
                                        marX = Math.Max(Convert.ToInt32((Convert.ToDouble(imageWidth) / 90) * Convert.ToDouble(finalAngle - 225)) - (offWidth / 2), 0);
                                    }

                                    // The final clamp keeps the whole marker inside the image,
                                    // whichever edge was chosen.
                                    marY = Math.Max(Math.Min(marY, imageHeight - offHeight), 0);
                                    marX = Math.Max(Math.Min(marX, imageWidth - offWidth), 0);

                                    camerObject._outOfBoundsMarker[primitiveCounter].Margin = new Thickness(marX,
                                                                                                            marY,
                                                                                                            marX + offWidth,
                                                                                                            marY + offHeight);
                                    shapes.Add(camerObject._outOfBoundsMarker[primitiveCounter]);
                                }

                            }
                        }
                        catch (Exception)
                        {
                            // silent
                        }
                        // create shape for this object
                        primitiveCounter++;
                    }

                    // Counter labels restart their slot index at zero, independent of the objects
                    // drawn above.
                    primitiveCounter = 0;
                    if (vcdCounters.Keys.Count != 0)
                    {
                        // The stored list is rebuilt only when the decoder reports counters.
                        // Otherwise ClearCurrentOverlay keeps showing the last known lines.
                        camerObject._counterList.Clear();
                        foreach (KeyValuePair<byte, VCDCounter> vcdCounter in vcdCounters)
                        {
                            string counterNameAndValue = vcdCounter.Value.m_name + ": " + vcdCounter.Value.m_value;
                            // Counters without a rule name are labelled by their key; key 3 with
                            // value 12 gives "Counter 3: 12". Only these labelled lines go into
                            // _counterList, while named counters are drawn but not stored.
                            if (vcdCounter.Value.m_name == "No rulename available")
                            {
                                string counternumber = "Counter " + vcdCounter.Key;
                                counterNameAndValue = counternumber + ": " + vcdCounter.Value.m_value;
                                camerObject._counterList.Add(counterNameAndValue);
                            }
                            shapes.Add(CreateTextShape(counterNameAndValue, primitiveCounter));
                            primitiveCounter++;
                        }
                    }

                    // Time of the last draw, stored on the camera object.
                    camerObject._overlayUpdateTime = DateTime.Now;

                    try
                    {
                        // Without a layer id the shapes are built but never shown.
                        if (_OverlayLookupUptable.ContainsKey(imageViewerAddOn))
                        {
                            imageViewerAddOn.ActiveElementsOverlayUpdate(_OverlayLookupUptable[imageViewerAddOn], shapes);
                        }
                    }
                    catch (Exception)
                    {
                        // silent
                    }
                }
            }
        }

        /// <summary>
        /// Builds a counter label at a fixed left offset, with labels spaced 1.5 font sizes apart.
        /// With a font size of 20, the first label sits at y = 20 and the third at 20 + 1.5 × 20 ×
        /// 2 = 80. Only the family name and size are copied from the configured font.
        /// </summary>
        private System.Windows.Controls.TextBlock CreateTextShape(string text, int counterCounter)
        {
            TextBlock shape = new TextBlock();
            var fontFamily = new System.Windows.Media.FontFamily(_counterFont.FontFamily.Name);
            Typeface typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, _counterFont.Size, Brushes.Black);
            Point xPlacement = new Point(_placementX, _placementY + (1.5 * _counterFont.Size * counterCounter)); //this need improvement
            shape.Text = text;
            shape.FontFamily = fontFamily;
            shape.FontSize = _counterFont.Size;
            // The counter colour keeps its alpha, unlike the object colours, which are built from
            // RGB only.
            shape.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(_colorCounter.A, _colorCounter.R, _colorCounter.G, _colorCounter.B));

            Canvas.SetTop(shape, xPlacement.Y);
            Canvas.SetLeft(shape, xPlacement.X);
            return shape;
        }

        /// <summary>
        /// Lazily yields every descendant of type T in the visual tree, depth-first, each child
        /// before its own descendants. A null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Picks a class icon from the text before the first colon, ignoring case, so "Car:red"
        /// uses the car image; names it does not match use the unknown image. The image is placed
        /// through its margin at the given point, and its width is the scale truncated to whole
        /// pixels, so 43.2 becomes 43. Any exception returns null.
        /// </summary>
        private Image CreateObjectClassFlag(string text, double placeX, double placeY, double scale)
        {
            try
            {
                Image shape = new Image();
                var splittedClassAtt = text.Split(':');
                switch (splittedClassAtt[0].ToLower())
                {
                    case "truck":
                        shape.Source = _truckBitmapImage;
                        break;
                    case "car":
                        shape.Source = _carBitmapImage;
                        break;
                    case "bike":
                        shape.Source = _bikeBitmapImage;
                        break;
                    case "person":
                        shape.Source = _personBitmapImage;
                        break;
                    case "camera trainer":
                        shape.Source = _trainerBitmapImage;
                        break;
                    default:
                        shape.Source = _unknownBitmapImage;
                        break;
                }

                shape.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                shape.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                shape.Margin = new System.Windows.Thickness(placeX, placeY, 0, 0);
                shape.Width = (int)(scale);

                return shape;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Shows one status icon at the top right of the viewer, chosen from tracker mode and dome
        /// status, on the _UNIFIED_OVERLAY id. The scale shrinks as the paint height grows: above
        /// 1000 gives 0.02, above 500 gives 0.05, otherwise 0.1. Tracker OFF with no dome, or click
        /// mode on a fixed dome, clears the icon; any combination that is not listed leaves the
        /// current icon in place.
        /// </summary>
        private void unifiedIconOverlay(ImageViewerAddOn addOn, EVCD_TrackerState state, EVCD_DomeStatus domeStatus)
        {
            double imgScale = 0.1;
            if (addOn.PaintSize.Height > 1000)
            {
                imgScale = 0.02;
            }
            else if (addOn.PaintSize.Height > 500)
            {
                imgScale = 0.05;
            }
            else if (addOn.PaintSize.Height > 200)
            {
                imgScale = 0.1;
            }

            if (state == EVCD_TrackerState.OFF && domeStatus == EVCD_DomeStatus.NOTAVAILABLE)
            {
                try
                {
                    addOn.ClearOverlay(_UNIFIED_OVERLAY);
                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }
            }
            else if (state == EVCD_TrackerState.DOME_CLICK && domeStatus == EVCD_DomeStatus.FIXED)
            {
                try
                {
                    addOn.ClearOverlay(_UNIFIED_OVERLAY);
                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }
            }
            else if (state == EVCD_TrackerState.DOME_AUTO && (domeStatus == EVCD_DomeStatus.IDLEAFTERGUARDTOUR || domeStatus == EVCD_DomeStatus.IDLE))
            {
                // Auto mode while idle shows the pause-auto icon. The bitmap is a copy of the
                // resource and is disposed once SetOverlay returns.
                var img = new Bitmap(FenmeFen.Properties.Resources.ico_pause_auto);
                try
                {
                    addOn.SetOverlay(img, _UNIFIED_OVERLAY, true, false, true, imgScale, DockStyle.Top, DockStyle.Right, 0, 0);
                    img.Dispose();

                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }

            }
            else if (state == EVCD_TrackerState.DOME_AUTO && (domeStatus == EVCD_DomeStatus.TRACKING || domeStatus == EVCD_DomeStatus.SEARCHINGFORTARGET))
            {
                // Auto mode while tracking or searching for a target shows the auto-eye icon.
                var img = new Bitmap(FenmeFen.Properties.Resources.ico_auto_eye);
                try
                {
                    addOn.SetOverlay(img, _UNIFIED_OVERLAY, true, false, true, imgScale, DockStyle.Top, DockStyle.Right, 0, 0);
                    img.Dispose();

                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }
            }
            else if (state == EVCD_TrackerState.DOME_AUTO && (domeStatus == EVCD_DomeStatus.TARGETLOST))
            {
                // Auto mode with the target lost shows the auto-lost icon.
                var img = new Bitmap(FenmeFen.Properties.Resources.ico_auto_lost);
                try
                {
                    addOn.SetOverlay(img, _UNIFIED_OVERLAY, true, false, true, imgScale, DockStyle.Top, DockStyle.Right, 0, 0);
                    img.Dispose();

                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }
            }
            else if (state == EVCD_TrackerState.DOME_EVENT && (domeStatus == EVCD_DomeStatus.IDLEAFTERGUARDTOUR || domeStatus == EVCD_DomeStatus.IDLE))
            {
                // Event mode while idle shows the pause-click icon.
                var img = new Bitmap(FenmeFen.Properties.Resources.ico_pause_click);
                try
                {
                    addOn.SetOverlay(img, _UNIFIED_OVERLAY, true, false, true, imgScale, DockStyle.Top, DockStyle.Right, 0, 0);
                    img.Dispose();

                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }
            }
            else if (state == EVCD_TrackerState.DOME_EVENT && (domeStatus == EVCD_DomeStatus.TRACKING || domeStatus == EVCD_DomeStatus.SEARCHINGFORTARGET))
            {
                // Event mode while tracking or searching for a target shows the click-eye icon.
                var img = new Bitmap(FenmeFen.Properties.Resources.ico_click_eye);
                try
                {
                    addOn.SetOverlay(img, _UNIFIED_OVERLAY, true, false, true, imgScale, DockStyle.Top, DockStyle.Right, 0, 0);
                    img.Dispose();

                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }
            }
            else if (state == EVCD_TrackerState.DOME_EVENT && domeStatus == EVCD_DomeStatus.TARGETLOST)
            {
                // Event mode with the target lost shows the click-lost icon.
                var img = new Bitmap(FenmeFen.Properties.Resources.ico_click_lost);
                try
                {
                    addOn.SetOverlay(img, _UNIFIED_OVERLAY, true, false, true, imgScale, DockStyle.Top, DockStyle.Right, 0, 0);
                    img.Dispose();

                }
                catch (Exception ex)
                {
                    EnvironmentManager.Instance.Log(true, LoggingLevel.LOG_CLIENT,
                        "BIT: Error: " + ex.ToString());
                }
            }

        }
    }
}
