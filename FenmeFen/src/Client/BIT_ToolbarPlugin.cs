/*
 * Adds camera-control buttons to the view item toolbar: BIT_ToolbarPlugin is one button kind per
 * ToolbarCommand value and makes a BIT_ToolbarPluginInstance for each view item. Each instance
 * holds a fixed list of states for its command, steps through it on every click and passes the
 * chosen state to the matching BIT_Background call for its camera. Init stores the camera FQID
 * that both Activate and the message handler use, and registers the "BIT.ToolBar" receiver that
 * Close removes again. Incoming messages switch the button on or off and show or hide it by the
 * camera's capabilities.
 */
using System;
using FenmeFen.Background;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace FenmeFen.Client
{
    /// <summary>
    /// The values 0 to 7, in this order, feed the per-command Id and pick each instance's list of
    /// states.
    /// </summary>
    internal enum ToolbarCommand { TRACKER, WIPER, WASHER, WHITE_LIGHT, IR, RULES, OBJECTS, PROPERTIES };

    /// <summary>
    /// One button kind of the view item's toolbar; BCA_Definition registers one for each command.
    /// </summary>
    internal class BIT_ToolbarPlugin : ViewItemToolbarPlugin
    {
        private readonly ToolbarCommand _command;

        public BIT_ToolbarPlugin(ToolbarCommand command)
        {
            _command = command;
        }

        /// <summary>
        /// The Ids differ only in the last byte, 0x50 plus the command's value: TRACKER gives 0x50
        /// and PROPERTIES gives 0x57.
        /// </summary>
        public override Guid Id => new Guid(0x2c1e5e4b, 0x7b0c, 0x4f7e, 0x9c, 0x61, 0x3b, 0x0d, 0x5a, 0x2e, 0x8f, (byte)(0x50 + _command));

        public override string Name => "Ixdalin " + _command;

        /// <summary>
        /// Each call gives a fresh instance, so every view item keeps its own state index and
        /// camera.
        /// </summary>
        public override ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance()
        {
            return new BIT_ToolbarPluginInstance(_command);
        }
    }

    /// <summary>
    /// A button for the view item's camera: each click sends the next of its command's states.
    /// It follows the "BIT.ToolBar" messages for its camera to enable and show itself.
    /// </summary>
    internal class BIT_ToolbarPluginInstance : ViewItemToolbarPluginInstance
    {
        private readonly ToolbarCommand _command;
        /// <summary>
        /// Held as Array because the state lists have different element types; Activate casts each
        /// value back to the type its command expects.
        /// </summary>
        private readonly Array _states;
        // The index in _states of the state sent last; the first click sends the one after it.
        private int _stateIndex;
        private FQID _cameraFQID;
        private object _toolBarReceiver;

        public BIT_ToolbarPluginInstance(ToolbarCommand command)
        {
            _command = command;
            // OBJECTS and PROPERTIES fall to the default case, with the string states "OFF" and
            // "ON".
            switch (command)
            {
                case ToolbarCommand.TRACKER:
                    _states = new[] { iTrackerState.OFF, iTrackerState.AUTO, iTrackerState.CLICK };
                    break;
                case ToolbarCommand.WIPER:
                    _states = new[] { MicWiperStates.OFF, MicWiperStates.ON, MicWiperStates.INTERMITTENT, MicWiperStates.ONE_SHOT };
                    break;
                case ToolbarCommand.WASHER:
                    _states = new[] { MicWiperStates.OFF_WIPER_WASHER, MicWiperStates.ON_WIPER_WASHER, MicWiperStates.OFF_ONLY_WASHER, MicWiperStates.ON_ONLY_WASHER };
                    break;
                case ToolbarCommand.WHITE_LIGHT:
                    _states = new[] { MicIlluminationWhiteLightStates.OFF, MicIlluminationWhiteLightStates.ON };
                    break;
                case ToolbarCommand.IR:
                    _states = new[] { MicIlluminationIRStates.OFF, MicIlluminationIRStates.ON, MicIlluminationIRStates.AUTO, MicIlluminationIRStates.AUTO_COVERT };
                    break;
                case ToolbarCommand.RULES:
                    // With a single state the index stays at 0, so every RULES click sends CLICK.
                    _states = new[] { DrawRulesState.CLICK };
                    break;
                default:
                    _states = new[] { "OFF", "ON" };
                    break;
            }
            Icon = Properties.Resources.ico_toolbar;
            // The other five commands start hidden and become visible only when a matching
            // "BIT.ToolBar" message reports the capability.
            Visible = command == ToolbarCommand.RULES || command == ToolbarCommand.OBJECTS || command == ToolbarCommand.PROPERTIES;
            setTitle();
        }

        /// <summary>
        /// The answers to these requests fill the camera's capabilities through parseResponse.
        /// </summary>
        public override void Init(FQID cameraFQID)
        {
            _cameraFQID = cameraFQID;
            // The filter matches by message id only, so messages for every camera reach
            // ToolBarHandler, which drops those for other cameras.
            _toolBarReceiver = EnvironmentManager.Instance.RegisterReceiver(ToolBarHandler, new MessageIdFilter("BIT.ToolBar"));
            BIT_Background.Get_iTrackerStatusFQID(cameraFQID);
            BIT_Background.Get_CameraTypeOnFQID(cameraFQID);
            BIT_Background.Get_MicIlluminCapaOnFQID(cameraFQID);
        }

        public override void Activate()
        {
            // Index 0 is not sent first: the first click moves the index to 1, so TRACKER sends
            // AUTO, then CLICK, then OFF, and round again.
            _stateIndex = (_stateIndex + 1) % _states.Length;
            object state = _states.GetValue(_stateIndex);
            switch (_command)
            {
                case ToolbarCommand.TRACKER:
                    BIT_Background.setTrackerStateBasedOnFQID((iTrackerState)state, _cameraFQID);
                    break;
                case ToolbarCommand.WIPER:
                case ToolbarCommand.WASHER:
                    BIT_Background.Enale_MicWiperOnFQID(_cameraFQID, (MicWiperStates)state);
                    break;
                case ToolbarCommand.WHITE_LIGHT:
                    BIT_Background.Enale_MicIlluminationWOnFQID(_cameraFQID, (MicIlluminationWhiteLightStates)state);
                    break;
                case ToolbarCommand.IR:
                    BIT_Background.Enale_MicIlluminationIROnFQID(_cameraFQID, (MicIlluminationIRStates)state);
                    break;
                case ToolbarCommand.RULES:
                    BIT_Background.Enale_DisableRulesOnFQID(_cameraFQID, (DrawRulesState)state);
                    break;
                case ToolbarCommand.OBJECTS:
                    // The setters take false to switch on.
                    BIT_Background.setObjetsOnFQID((string)state == "OFF", _cameraFQID);
                    break;
                case ToolbarCommand.PROPERTIES:
                    // PROPERTIES steps through the same "OFF"/"ON" pair, so its first click sends
                    // "ON" as well.
                    BIT_Background.setObjetsPropOnFQID((string)state == "OFF", _cameraFQID);
                    break;
            }
            // Refreshes the title after the index moved, so it again names the state of the
            // following click.
            setTitle();
        }

        public override void Close()
        {
            EnvironmentManager.Instance.UnRegisterReceiver(_toolBarReceiver);
            _toolBarReceiver = null;
        }

        private object ToolBarHandler(Message message, FQID destination, FQID sender)
        {
            BCA_Definition.ToolBarMessageData data = message.Data as BCA_Definition.ToolBarMessageData;
            // Messages that carry no ToolBarMessageData, or that are for another camera, change
            // nothing.
            if (data == null || !_cameraFQID.Equals(data.CameraFQID))
            {
                return null;
            }
            // Enabled follows every matching message for all eight commands; Visible is set below
            // only for five of them.
            Enabled = data.isEnabled;
            BCA_Definition.ToolBarMessageData capa;
            // Capabilities are read from the shared per-camera table, not from this message; with
            // no entry, capa stays null and the four buttons that use it are hidden.
            BIT_Background._cameraCapaLookUptable.TryGetValue(_cameraFQID, out capa);
            switch (_command)
            {
                case ToolbarCommand.TRACKER:
                    // The tracker button alone takes its visibility from the message itself.
                    Visible = data.hasITracker;
                    break;
                case ToolbarCommand.WIPER:
                    Visible = capa != null && capa.hasWiper;
                    break;
                case ToolbarCommand.WASHER:
                    Visible = capa != null && capa.hasWasher;
                    break;
                case ToolbarCommand.WHITE_LIGHT:
                    Visible = capa != null && capa.hasMicLight;
                    break;
                case ToolbarCommand.IR:
                    Visible = capa != null && capa.hasIRLight;
                    break;
            }
            return null;
        }

        /// <summary>
        /// The title names the state that the next click sends.
        /// </summary>
        private void setTitle()
        {
            // With _stateIndex at 0 the title shows the state at index 1, e.g. "Ixdalin WIPER:
            // ON"; for RULES, which has one state, it always shows CLICK.
            Title = "Ixdalin " + _command + ": " + _states.GetValue((_stateIndex + 1) % _states.Length);
        }
    }
}
