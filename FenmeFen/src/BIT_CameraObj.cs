/*
 * Holds the overlay state for one camera. The constructor fills fixed-size pools of WPF shapes and
 * registers for driver responses. The main shapes get mouse handlers: they highlight while the
 * tracker is confirmed, and a right-click posts a driver command built from the shape's Tag.
 * CheckIxdalinPTZ posts the probe with this camera's FQID as SyncObject, and _ResponseHandler uses
 * that to match the answer. A parsed answer marks the camera as Ixdalin and triggers a keep-alive
 * on a thread-pool thread. Permission results are cached in static fields, and the owner must call
 * Close so the receiver registration no longer keeps the object alive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;
using Control = System.Windows.Controls.Control;

using ipp_dotnet__vcd_decoder;
using VideoOS.ConfigurationAPI;
using Ixdalin_CommonPluginFiles;
using Ixdalin_MIP_Plugins;

namespace FenmeFen.Background
{
    /// <summary>
    /// UNKOWN means not checked yet. The first permission call turns it into GRANTED or DENIED, and
    /// ResetAccess puts it back.
    /// </summary>
    enum ACCESSSTATE { UNKOWN=0, GRANTED=1, DENIED=2 };
    /// <summary>
    /// NOT_SET means no driver response for this camera has been seen yet; _ResponseHandler moves
    /// it to NOT_IXDALIN on any such response and to IS_IXDALIN when this camera's response parses.
    /// </summary>
    enum IXDALINCam { NOT_SET = 0, IS_IXDALIN = 1, NOT_IXDALIN = 2 };

    /// <summary>
    /// Per-camera overlay state: a pool of reusable WPF shapes, the decoder, the PTZ and Ixdalin
    /// detection state, and the keep-alive timing.
    /// </summary>
    class BIT_CameraObj
    {
        /// <summary>
        /// Created here, so it is already set when the constructor body runs. closeVCDDecoder
        /// disposes it and leaves null.
        /// </summary>
        public CVCDDecoder _vcdDec = new CVCDDecoder();

        public MetadataLiveSource _metadataSource;
        public MetadataPlaybackSource _metadataReplaySource;
        public MetadataPlaybackData _followingMetadataContent;

        /// <summary>
        /// Each pool has MAX_CONCURRENT_OBJECTS slots, all created in the constructor and nulled in
        /// the finalizer. Only the _shapes polygons have mouse handlers.
        /// </summary>
        public System.Windows.Shapes.Polygon[] _shapes = new System.Windows.Shapes.Polygon[BCA_Definition.MAX_CONCURRENT_OBJECTS];
        public System.Windows.Shapes.Polyline[] _trajectory = new System.Windows.Shapes.Polyline[BCA_Definition.MAX_CONCURRENT_OBJECTS];
        public System.Windows.Shapes.Ellipse[] _outOfBoundsMarker = new System.Windows.Shapes.Ellipse[BCA_Definition.MAX_CONCURRENT_OBJECTS];

        public System.Windows.Shapes.Polygon[] _primitive_Field = new System.Windows.Shapes.Polygon[BCA_Definition.MAX_CONCURRENT_OBJECTS];
        public System.Windows.Shapes.Polyline[] _primitive_Route = new System.Windows.Shapes.Polyline[BCA_Definition.MAX_CONCURRENT_OBJECTS];
        public System.Windows.Shapes.Polyline[] _primitive_Line = new System.Windows.Shapes.Polyline[BCA_Definition.MAX_CONCURRENT_OBJECTS];
        internal System.DateTime _overlayUpdateTime;
        internal System.DateTime _overlayPlaybackTime;
        public PTZmode IsPTZ { get; set; }
        public IXDALINCam IsIxdalin { get; set; }

        /// <summary>
        /// MinValue makes the next KeepAlive time test pass at once, because MinValue plus 25 s is
        /// earlier than any current time.
        /// </summary>
        internal DateTime LastKeepAlive { get; set; } = System.DateTime.MinValue;

        public List<string> _counterList { get; set; } = new List<string>();

        /// <summary>
        /// Builds the SET.OBJECT parameter that a right-click on a shape sends.
        /// </summary>
        RcpCommand _rcpCommand = new RcpCommand();

        public EVCD_TrackerState TrackerState { get; set; }
        public EVCD_DomeStatus DomeStatus { get; set; } = EVCD_DomeStatus.NOT_KNOWN;
        public VCDCamPos CurrentCamPos { get; set; }
        public bool CamPosChanged {get; set;}
        public int KeepAliveCounter { get; set; }

        public ConfigurationItem CameraConfigItem { get; set; }
        /// <summary>
        /// The token returned by RegisterReceiver, which Close needs to unregister the handler.
        /// </summary>
        Object _responseReceiver;

        private FQID _CameraFQID;

        public int _vcdDecoderetries { get; set; }

        /// <summary>
        /// Static, so the first check's result, made against one camera's server, applies to every
        /// camera object until ResetAccess.
        /// </summary>
        static ACCESSSTATE UserHasITrackerAccess { get; set; }
        static ACCESSSTATE UserHasCatAccess { get; set; }

        public static void ResetAccess()
        {
            UserHasITrackerAccess = ACCESSSTATE.UNKOWN;
            UserHasCatAccess = ACCESSSTATE.UNKOWN;
        }

        /// <summary>
        /// Sets GRANTED before the check, because CheckPermission signals refusal by throwing. Any
        /// exception, whatever its cause, is recorded as DENIED, and the result is not checked
        /// again until ResetAccess.
        /// </summary>
        public bool HasITrackerPersmission()
        {
            if (UserHasITrackerAccess == ACCESSSTATE.UNKOWN)
            {
                UserHasITrackerAccess = ACCESSSTATE.GRANTED;
                Guid pluginId = new BCA_Definition().Id;
                try
                {
                    VideoOS.Platform.Util.SecurityAccess.CheckPermission(pluginId, "CONTROLTRACKING", _CameraFQID.ServerId);
                }
                catch (Exception)
                {
                    UserHasITrackerAccess = ACCESSSTATE.DENIED;
                }
            }
            return UserHasITrackerAccess == ACCESSSTATE.GRANTED;
        }

        /// <summary>
        /// Same caching scheme as HasITrackerPersmission, but for the SHOWCATEGORIES permission and
        /// its own static field.
        /// </summary>
        public bool HasCatPersmission()
        {
            if (UserHasCatAccess == ACCESSSTATE.UNKOWN)
            {
                UserHasCatAccess = ACCESSSTATE.GRANTED;
                Guid pluginId = new BCA_Definition().Id;
                try
                {
                    VideoOS.Platform.Util.SecurityAccess.CheckPermission(pluginId, "SHOWCATEGORIES", _CameraFQID.ServerId);
                }
                catch (Exception)
                {
                    UserHasCatAccess = ACCESSSTATE.DENIED;
                }
            }
            return UserHasCatAccess == ACCESSSTATE.GRANTED;
        }

        /// <summary>
        /// A second call skips Dispose, because the field is already null, and only sets null
        /// again.
        /// </summary>
        public void closeVCDDecoder()
        {
            if (null != _vcdDec)
            {
                _vcdDec.Dispose();
            }
            _vcdDec = null;
        }

        public void setTrackerState(EVCD_TrackerState state)
        {
            TrackerState = state;
        }
        public void setDomeStatus(EVCD_DomeStatus status)
        {
            DomeStatus = status;
        }

        /// <summary>
        /// After RegisterReceiver this object receives every driver response in the application,
        /// not only its own. _ResponseHandler filters them by camera ObjectId.
        /// </summary>
        public BIT_CameraObj(FQID camFQID)
        {
            if (null == _vcdDec)
            {
                _vcdDec = new CVCDDecoder();
            }

            _CameraFQID = camFQID;
            _overlayPlaybackTime = System.DateTime.MinValue;

            _responseReceiver = EnvironmentManager.Instance.RegisterReceiver(new MessageReceiver(_ResponseHandler), new MessageIdFilter(MessageId.Control.DriverResponse));
            for (int i = 0; i < BCA_Definition.MAX_CONCURRENT_OBJECTS; i++)
            {
                _shapes[i] = new System.Windows.Shapes.Polygon();
                // The Tag holds the object id text that a right-click sends. "00000" is its
                // initial value.
                _shapes[i].Tag = "00000";
                _shapes[i].MouseEnter += BIT_CameraObj_MouseEnter;
                _shapes[i].MouseRightButtonDown += BIT_CameraObj_MouseRightButtonDown;
                _shapes[i].MouseLeave += BIT_CameraObj_MouseLeave;

                _primitive_Line[i] = new System.Windows.Shapes.Polyline();
                _primitive_Field[i] = new System.Windows.Shapes.Polygon();
                _primitive_Route[i] = new System.Windows.Shapes.Polyline();

                _trajectory[i] = new System.Windows.Shapes.Polyline();
                _outOfBoundsMarker[i] = new System.Windows.Shapes.Ellipse();
            }

            CurrentCamPos = new VCDCamPos();
        }

        /// <summary>
        /// Runs for every driver response. The guard chain requires a DriverResponseData whose
        /// SyncObject is an FQID with this camera's ObjectId, Success true and a non-null Response.
        /// Only then is the response parsed, and the result is always null.
        /// </summary>
        private Object _ResponseHandler(Message message, FQID destination, FQID sender)
        {
            // Any driver response that answers this camera marks a still-undecided camera as
            // NOT_IXDALIN; responses meant for other cameras leave it undecided.
            if (IsIxdalin == IXDALINCam.NOT_SET && (message.Data as DriverResponseData)?.SyncObject is FQID answered && answered.ObjectId == _CameraFQID.ObjectId)
            {
                IsIxdalin = IXDALINCam.NOT_IXDALIN;
            }
            DriverResponseData driverResponseData = message.Data as DriverResponseData;
            var syncObject = driverResponseData.SyncObject as FQID;
            if (null == syncObject)
            {
                return null;
            }

            if (null == driverResponseData)
            {
                return null;
            }

            // A failed answer to this camera's probe still leaves NOT_IXDALIN, set above, so
            // CheckIxdalinPTZ stops probing this camera.
            if (!driverResponseData.Success)
            {
                return null;
            }
            if (syncObject.ObjectId != _CameraFQID.ObjectId)
            {
                return null;
            }
            if (driverResponseData.Response == null)
            {
                return null;
            }
            if (_CameraFQID != null) 
            {
                if (driverResponseData.Response != null)
                {
                    BIT_Background.Instance.parseResponse(driverResponseData.Response, _CameraFQID);
                    // IS_IXDALIN must be set before KeepAlive, which sends only for Ixdalin
                    // cameras. Resetting LastKeepAlive to MinValue makes KeepAlive(0) pass its 25
                    // s test immediately when the camera is PTZ.
                    IsIxdalin = IXDALINCam.IS_IXDALIN;
                    LastKeepAlive = System.DateTime.MinValue;
                    KeepAlive(0);
                }
            }
            return null;
        }

        /// <summary>
        /// PostMessage queues the command to this camera without waiting for it. The parameter
        /// comes from the clicked shape's Tag, for example the initial "00000".
        /// </summary>
        private void BIT_CameraObj_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Shapes.Shape hitTest = sender as System.Windows.Shapes.Shape;
            EnvironmentManager.Instance.PostMessage(
            new Message(MessageId.Control.DriverCommand, new DriverCommandData
            {
                Command = RcpCommand.IxdalinGetCommand, 
                Parameter = _rcpCommand.GetRcpCommand("SET.OBJECT").getCmd(hitTest.Tag.ToString())
            }), _CameraFQID);

        }
        private void BIT_CameraObj_MouseLeave(object sender, MouseEventArgs e)
        {
            System.Windows.Shapes.Shape hitTest = sender as System.Windows.Shapes.Shape;
            // Alpha 0 makes the fill fully transparent but not null. A transparent WPF brush is
            // still hit-tested, so the shape's interior keeps raising enter and leave events.
            hitTest.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x00, 0xff, 0x00, 0x22));
        }

        private void BIT_CameraObj_MouseEnter(object sender, MouseEventArgs e)
        {
            // Highlights only while the tracker state is CONFIRMED. Alpha 0x33 is 51/255, about 20
            // % opacity.
            if (TrackerState == EVCD_TrackerState.CONFIRMED)
            {
                System.Windows.Shapes.Shape hitTest = sender as System.Windows.Shapes.Shape;
                hitTest.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, 0xff, 0x00, 0x77));
            }
        }

        /// <summary>
        /// The owner calls this when it drops the object: the metadata sources are closed, and the
        /// response receiver, which would keep the object alive, is unregistered so the finalizer
        /// can run.
        /// </summary>
        internal void Close()
        {
            // Either source may never have been created, hence the null-conditional calls.
            _metadataSource?.Close();
            _metadataReplaySource?.Close();
            EnvironmentManager.Instance.UnRegisterReceiver(_responseReceiver);
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread, once Close has unregistered the receiver.
        /// </summary>
        ~BIT_CameraObj()
        {
            // The decoder is disposed only here, not in Close.
            closeVCDDecoder();
            _CameraFQID = null;
            for (int i = 0; i < BCA_Definition.MAX_CONCURRENT_OBJECTS; i++)
            {
                _shapes[i].MouseEnter -= BIT_CameraObj_MouseEnter;
                _shapes[i].MouseRightButtonDown -= BIT_CameraObj_MouseRightButtonDown;
                _shapes[i].MouseLeave -= BIT_CameraObj_MouseLeave;

                _shapes[i] = null;
                _trajectory[i] = null;
                _outOfBoundsMarker[i] = null;

                _primitive_Line[i] = null;
                _primitive_Field[i] = null;
                _primitive_Route[i] = null;
            }
            EnvironmentManager.Instance.UnRegisterReceiver(_responseReceiver);
        }

        /// <summary>
        /// Sends only for a PTZ camera confirmed as Ixdalin, at most once every 25 s; returns true
        /// when a send was queued.
        /// </summary>
        internal bool KeepAlive(int delayMs)
        {
            if (IsPTZ == PTZmode.IS_PTZ && IsIxdalin == IXDALINCam.IS_IXDALIN)
            {
                // Example: if LastKeepAlive is 10:00:00, a call at 10:00:20 compares 10:00:25 <
                // now, which is false. A call at 10:00:26 passes. LastKeepAlive is updated only
                // when the queued send runs, after its delay, so calls before then also pass the
                // test.
                if (LastKeepAlive.AddSeconds(25) < System.DateTime.Now)
                {
                    Loging.SendLog(false, "Keep alive to: " + _CameraFQID.ObjectId, ref BCA_Definition._LogFileName, "KeepAlive");
                    // The work runs on a pool thread, so the sleep in SendMessageAsync does not
                    // block the caller.
                    ThreadPool.QueueUserWorkItem(o => SendMessageAsync(delayMs));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sleeps delayMs first. It then sends only while _CameraFQID is set, which the finalizer
        /// clears, and records the send time.
        /// </summary>
        void SendMessageAsync(int delayMs)
        {
            System.Threading.Thread.Sleep(delayMs);
            if (_CameraFQID != null)
            {
                EnvironmentManager.Instance.SendMessage(
                new Message(MessageId.Control.PTZAUXCommand, new PTZAUXCommandData
                {
                    AuxNumber = 7,
                    On = false
                }), _CameraFQID);
                // Stamped after the send, so the 25 s window counts from when the message actually
                // went out.
                LastKeepAlive = System.DateTime.Now;
            }
        }


        /// <summary>
        /// PTZ status is looked up only once, then the Ixdalin probe is posted on each call until
        /// some response sets IsIxdalin.
        /// </summary>
        internal void CheckIxdalinPTZ()
        {
            // Get_PTZStatusFQID is called only while IsPTZ is NOT_SET, so the first answer is kept
            // for the object's lifetime.
            if (IsPTZ == PTZmode.NOT_SET)
            {
                if (BIT_Background.Get_PTZStatusFQID(_CameraFQID))
                {
                    IsPTZ = PTZmode.IS_PTZ;
                }
                else
                {
                    IsPTZ = PTZmode.NOT_PTZ;
                }
            }
            // Posts the probe again on each call while the camera is PTZ and no answer has
            // arrived. SyncObject carries this camera's FQID so _ResponseHandler can match the
            // reply by ObjectId.
            if (IsPTZ == PTZmode.IS_PTZ && IsIxdalin == IXDALINCam.NOT_SET)
            {
                EnvironmentManager.Instance.PostMessage(
                new Message(MessageId.Control.DriverCommand, new DriverCommandData
                {
                    Command = "GET:rcp.xml",
                    Parameter = "command=0x0b2b&type=T_OCTET&direction=READ&num=1",
                    SyncObject = _CameraFQID
                }), _CameraFQID);
            }
        }

    }
}
