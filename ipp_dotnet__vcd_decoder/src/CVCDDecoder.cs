/*
 * Turns the byte packets a camera sends into objects, counters, rule shapes and camera state,
 * which callers read through the get methods. decodePacket appends each fragment to a buffer and,
 * on the last fragment, hands the joined bytes to decode. decode parses every block into local
 * collections and commits them only at the end. The commit rebuilds the alarm list through
 * setAlarms and orders the objects with the same key comparison, so the two follow one order.
 * Dispose empties the buffer, objects, alarms, counters and rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using cliext.impl;
using Microsoft.VisualC.StlClr;

namespace ipp_dotnet__vcd_decoder
{
    /// <summary>
    /// Decodes the camera's analytics metadata packets (layout in README). Fragments are gathered
    /// until the last one; only a complete packet that decodes whole changes what the getters
    /// return. Each packet replaces the objects; counters, rules, tracker mode, dome status and
    /// camera position keep their last value until a packet carries them.
    /// </summary>
    public class CVCDDecoder : IDisposable
    {
        public enum CVCDAlarmTypes { NO_ALARM = 0, ALARM = 1 }

        /// <summary>
        /// Each block in a packet starts with one of these type bytes.
        /// </summary>
        private const byte BLOCK_OBJECT = 1;
        private const byte BLOCK_COUNTER = 2;
        private const byte BLOCK_RULE = 3;
        private const byte BLOCK_CAMERA_POSITION = 4;
        private const byte BLOCK_TRACKER_MODE = 5;
        private const byte BLOCK_DOME_STATUS = 6;

        /// <summary>
        /// Collects fragment bytes across calls until a last fragment arrives.
        /// </summary>
        private readonly MemoryStream _fragments = new MemoryStream();
        /// <summary>
        /// Supplies the key and value comparisons that order both _alarms and the object map, and
        /// the cleanup for alarm entries that are removed.
        /// </summary>
        private readonly MapTraits _alarmTraits = new MapTraits();
        // Each object's alarm type, kept in _alarmTraits order.
        private readonly List<GenericPair<uint, CVCDAlarmTypes>> _alarms = new List<GenericPair<uint, CVCDAlarmTypes>>();

        /// <summary>
        /// Replaced by a new map on each decoded packet, while _counters and _rules are updated in
        /// place; a caller holding the dictionary from getObjects keeps the old packet's objects,
        /// but a held counter or rule dictionary sees later changes.
        /// </summary>
        private IDictionary<uint, VCDObject> _objects = new Dictionary<uint, VCDObject>();
        private readonly Dictionary<byte, VCDCounter> _counters = new Dictionary<byte, VCDCounter>();
        private readonly Dictionary<byte, VCDRuleSetup> _rules = new Dictionary<byte, VCDRuleSetup>();
        private VCDCamPos _cameraPos = new VCDCamPos();
        private EVCD_TrackerState _trackerMode = EVCD_TrackerState.OFF;
        private EVCD_DomeStatus _domeStatus = EVCD_DomeStatus.NOT_KNOWN;

        /// <summary>
        /// Returns true when this data completed a packet that decoded; false for a fragment
        /// before the last, and for empty, null or malformed data.
        /// </summary>
        public bool decodePacket(byte[] data, bool isLastFrag)
        {
            // Empty input returns before touching the buffer, so fragments collected earlier are
            // kept.
            if (data == null || data.Length == 0)
            {
                return false;
            }
            _fragments.Write(data, 0, data.Length);
            if (!isLastFrag)
            {
                return false;
            }
            byte[] packet = _fragments.ToArray();
            // The buffer is cleared before decoding, so a malformed packet is dropped whole and
            // the next fragment starts a new packet.
            _fragments.SetLength(0);
            try
            {
                decode(packet);
                return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is FormatException)
            {
                return false;
            }
        }

        public IDictionary<uint, VCDObject> getObjects()
        {
            return _objects;
        }

        public IDictionary<byte, VCDCounter> getCounters()
        {
            return _counters;
        }

        public IDictionary<byte, VCDRuleSetup> getRules()
        {
            return _rules;
        }

        /// <summary>
        /// The same object is returned until a packet brings another position.
        /// </summary>
        public VCDCamPos getCameraPos()
        {
            return _cameraPos;
        }

        public EVCD_TrackerState getAutoTrackerMode()
        {
            return _trackerMode;
        }

        public EVCD_DomeStatus getDomeStatus()
        {
            return _domeStatus;
        }

        public void Dispose()
        {
            _fragments.SetLength(0);
            setAlarms(new Dictionary<uint, CVCDAlarmTypes>());
            _objects = new Dictionary<uint, VCDObject>();
            _counters.Clear();
            _rules.Clear();
        }

        private void decode(byte[] packet)
        {
            var reader = new BinaryReader(new MemoryStream(packet), Encoding.UTF8);
            // The header is the bytes 'V', 'C', 'D' and 1; a packet shorter than four bytes fails
            // in ReadByte with EndOfStreamException.
            if (reader.ReadByte() != 'V' || reader.ReadByte() != 'C' || reader.ReadByte() != 'D' || reader.ReadByte() != 1)
            {
                throw new InvalidDataException("Not a VCD packet");
            }

            // Everything is read first, so a malformed packet changes nothing.
            var objects = new List<VCDObject>();
            var alarms = new Dictionary<uint, CVCDAlarmTypes>();
            var counters = new Dictionary<byte, VCDCounter>();
            var rules = new Dictionary<byte, VCDRuleSetup>();
            VCDCamPos cameraPos = null;
            EVCD_TrackerState? trackerMode = null;
            EVCD_DomeStatus? domeStatus = null;

            // Each block is a type byte, a little-endian UInt16 length and that many bytes; e.g.
            // counter id 3, value 10, name "in" is 1+4+1+2 = 8 bytes, so the whole block takes 11.
            while (reader.BaseStream.Position < packet.Length)
            {
                byte type = reader.ReadByte();
                int length = reader.ReadUInt16();
                // Each block gets its own reader, so extra bytes after its fields are ignored and
                // a field read past its end throws instead of reaching the next block.
                var block = new BinaryReader(new MemoryStream(reader.ReadBytes(length)), Encoding.UTF8);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
                // this check catches a cut-off block.
                if (block.BaseStream.Length != length)
                {
                    throw new EndOfStreamException("Block runs past the packet");
                }
                switch (type)
                {
                    case BLOCK_OBJECT:
                        var obj = new VCDObject { m_objectId = block.ReadUInt32() };
                        // Bit 0 is in view, bit 1 tracked, bit 2 thermal: flags 5 means in view
                        // and thermal, not tracked.
                        byte flags = block.ReadByte();
                        obj.m_isInView = (flags & 1) != 0;
                        obj.m_isTracked = (flags & 2) != 0;
                        obj.m_isThermal = (flags & 4) != 0;
                        CVCDAlarmTypes alarm = readEnum<CVCDAlarmTypes>(block);
                        obj.m_bbLeft = block.ReadSingle();
                        obj.m_bbTop = block.ReadSingle();
                        obj.m_bbRight = block.ReadSingle();
                        obj.m_bbBottom = block.ReadSingle();
                        obj.m_class = block.ReadString();
                        obj.m_shape = readPoints(block);
                        obj.m_traj = readPoints(block);
                        objects.Add(obj);
                        // For a duplicate object id the later block's alarm wins, and below its
                        // object replaces the earlier one as well.
                        alarms[obj.m_objectId] = alarm;
                        break;
                    case BLOCK_COUNTER:
                        byte counterId = block.ReadByte();
                        // Within one packet a repeated counter id keeps the later block; ids the
                        // packet does not carry keep their old entry once merged.
                        counters[counterId] = new VCDCounter { m_value = block.ReadUInt32(), m_name = block.ReadString() };
                        break;
                    case BLOCK_RULE:
                        byte ruleId = block.ReadByte();
                        var rule = new VCDRuleSetup();
                        // A rule is a count byte of primitives, each with a name, a direction
                        // byte, its points and a count byte of distances.
                        for (int count = block.ReadByte(); count > 0; count--)
                        {
                            var primitive = new VCDPrimitive { m_primitiveName = block.ReadString(), m_primitiveDirection = block.ReadByte() };
                            primitive.m_points = readPoints(block);
                            for (int distances = block.ReadByte(); distances > 0; distances--)
                            {
                                // Written in the current culture, which is how the overlay reads it.
                                primitive.m_primitiveDistance.Add(((double)block.ReadSingle()).ToString());
                            }
                            rule.m_primitves.Add(primitive);
                        }
                        rules[ruleId] = rule;
                        break;
                    case BLOCK_CAMERA_POSITION:
                        // Bit 0 of the first byte marks WCS; then come longitude and latitude as
                        // doubles and the pan angle as a float.
                        cameraPos = new VCDCamPos { m_isWCS = (block.ReadByte() & 1) != 0, m_longitude = block.ReadDouble(), m_latitude = block.ReadDouble(), m_panAngle = block.ReadSingle() };
                        break;
                    case BLOCK_TRACKER_MODE:
                        trackerMode = readEnum<EVCD_TrackerState>(block);
                        break;
                    case BLOCK_DOME_STATUS:
                        domeStatus = readEnum<EVCD_DomeStatus>(block);
                        break;
                    default:
                        // Blocks of other types are skipped.
                        break;
                }
            }

            // The alarm list is rebuilt first; the object map below uses the same key order.
            setAlarms(alarms);
            var objectsInMapOrder = new SortedDictionary<uint, VCDObject>(new KeyComparer(_alarmTraits.key_comp()));
            foreach (VCDObject obj in objects)
            {
                // An object counts as alarming for any alarm type other than NO_ALARM.
                obj.m_isAlarming = alarms[obj.m_objectId] != CVCDAlarmTypes.NO_ALARM;
                objectsInMapOrder[obj.m_objectId] = obj;
            }
            _objects = objectsInMapOrder;
            foreach (var counter in counters)
            {
                _counters[counter.Key] = counter.Value;
            }
            foreach (var rule in rules)
            {
                _rules[rule.Key] = rule.Value;
            }
            // A position equal by SamePosition to the current one is dropped, so the existing
            // instance stays in place.
            if (cameraPos != null && !cameraPos.SamePosition(_cameraPos))
            {
                _cameraPos = cameraPos;
            }
            // A packet without a tracker-mode or dome-status block leaves the last value in place.
            _trackerMode = trackerMode ?? _trackerMode;
            _domeStatus = domeStatus ?? _domeStatus;
        }

        /// <summary>
        /// Makes the alarm map hold exactly the given objects: entries of objects that left are
        /// cleaned out through MapTraits.unmake_value, the others set or added in key order.
        /// </summary>
        private void setAlarms(Dictionary<uint, CVCDAlarmTypes> alarms)
        {
            // Walks backwards so that RemoveAt does not shift the entries still to be checked.
            for (int i = _alarms.Count - 1; i >= 0; i--)
            {
                GenericPair<uint, CVCDAlarmTypes> entry = _alarms[i];
                if (!alarms.ContainsKey(entry.first))
                {
                    _alarms.RemoveAt(i);
                    MapTraits.unmake_value(ref entry);
                }
            }
            var less = _alarmTraits.value_comp();
            foreach (var alarm in alarms)
            {
                var entry = new GenericPair<uint, CVCDAlarmTypes>(alarm.Key, alarm.Value);
                // Finds the first entry that is not less than the new one; for example, with ids 2
                // and 7 in order and 5 between them, 5 gets index 1.
                int index = _alarms.FindIndex(e => !less(e, entry));
                // An entry that neither orders before nor after the new one has the same key, so
                // only its alarm type is updated; otherwise the new entry is inserted there, or
                // appended when none was found.
                if (index >= 0 && !less(entry, _alarms[index]))
                {
                    _alarms[index].second = alarm.Value;
                }
                else
                {
                    _alarms.Insert(index >= 0 ? index : _alarms.Count, entry);
                }
            }
        }

        private static T readEnum<T>(BinaryReader reader)
        {
            // Reads one byte; a value with no named member, such as an alarm type of 2, throws
            // InvalidDataException, which decodePacket catches.
            object value = Enum.ToObject(typeof(T), reader.ReadByte());
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new InvalidDataException("Unknown " + typeof(T).Name + " " + value);
            }
            return (T)value;
        }

        private static List<KeyValuePair<double, double>> readPoints(BinaryReader reader)
        {
            var points = new List<KeyValuePair<double, double>>();
            // The count is one byte, so a list holds at most 255 points; each point is two floats
            // widened to double.
            for (int count = reader.ReadByte(); count > 0; count--)
            {
                points.Add(new KeyValuePair<double, double>(reader.ReadSingle(), reader.ReadSingle()));
            }
            return points;
        }

        private class KeyComparer : IComparer<uint>
        {
            private readonly BinaryDelegate<uint, uint, bool> _less;

            public KeyComparer(BinaryDelegate<uint, uint, bool> less)
            {
                _less = less;
            }

            public int Compare(uint left, uint right)
            {
                // Builds a three-way result from the less-than delegate: less(3, 5) gives -1, and
                // keys where neither is less compare as 0, so they are one key.
                return _less(left, right) ? -1 : _less(right, left) ? 1 : 0;
            }
        }
    }
}
