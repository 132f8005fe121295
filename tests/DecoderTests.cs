/*
 * Tests the VCD decoder end to end. The nested Packet builder writes binary packets made of typed,
 * length-prefixed blocks. Xml wraps a packet as base64 inside an ONVIF metadata stream. Each test
 * passes packets through MetadataExtractor.GetVCData or straight into CVCDDecoder.decodePacket,
 * then reads the decoder's getters. Together the tests fix which packets are rejected, how
 * fragments are joined, which decoded values carry over between packets, and how MapTraits orders
 * and compares alarm entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using cliext.impl;
using Ixdalin_CommonPluginFiles;
using ipp_dotnet__vcd_decoder;
using Microsoft.VisualC.StlClr;
using Xunit;

namespace Tests
{
    public class DecoderTests
    {
        /// <summary>
        /// Builds a packet as README's table lays it out.
        /// </summary>
        private sealed class Packet
        {
            private readonly MemoryStream _bytes = new MemoryStream();
            private readonly BinaryWriter _writer;

            public Packet()
            {
                // Every packet starts with the three raw ASCII bytes and a version byte of 1.
                // Write(byte[]) adds no length prefix, so a full header is four bytes.
                _writer = new BinaryWriter(_bytes, Encoding.UTF8);
                _writer.Write(Encoding.ASCII.GetBytes("VCD"));
                _writer.Write((byte)1);
            }

            /// <summary>
            /// Each block is written as a type byte, a two-byte length and then the body. Only
            /// Write(string) adds its own length prefix inside the body.
            /// </summary>
            public Packet Block(byte type, Action<BinaryWriter> body)
            {
                var block = new MemoryStream();
                // The body goes into its own stream first, so its length is known before the block
                // header is written.
                body(new BinaryWriter(block, Encoding.UTF8));
                _writer.Write(type);
                _writer.Write((ushort)block.Length);
                _writer.Write(block.ToArray());
                return this;
            }

            /// <summary>
            /// The flags and alarm bytes pass through unchanged. The first test reads flags 1|2 as
            /// in view and tracked, and alarm 1 as alarming. MalformedOrEmptyDataKeepsTheLastValues
            /// shows that alarm 9 is rejected.
            /// </summary>
            public Packet Object(uint id, byte flags, byte alarm, string cls = "Car")
            {
                return Block(1, w =>
                {
                    w.Write(id); w.Write(flags); w.Write(alarm);
                    // There are four box coordinates, and the first test expects the fourth one,
                    // 0.4, to come back as m_bbBottom.
                    w.Write(0.1f); w.Write(0.2f); w.Write(0.3f); w.Write(0.4f);
                    w.Write(cls);
                    // The shape gets three points and the trajectory gets two. The second
                    // trajectory point's y, 0.75, is what the first test checks.
                    Points(w, 0.1f, 0.2f, 0.3f, 0.2f, 0.3f, 0.4f);
                    Points(w, 0.5f, 0.5f, 0.25f, 0.75f);
                });
            }

            public Packet Counter(byte id, uint value, string name)
            {
                return Block(2, w => { w.Write(id); w.Write(value); w.Write(name); });
            }

            public Packet Position(double longitude)
            {
                // Only the longitude varies. The leading 1 is read back as m_isWCS, latitude is
                // fixed at 48.1 and the pan angle at 270.
                return Block(4, w => { w.Write((byte)1); w.Write(longitude); w.Write(48.1); w.Write(270f); });
            }

            public static void Points(BinaryWriter w, params float[] xy)
            {
                // The count byte is the number of x,y pairs, so the six floats above give 3.
                w.Write((byte)(xy.Length / 2));
                foreach (float f in xy)
                {
                    w.Write(f);
                }
            }

            public byte[] Bytes => _bytes.ToArray();
        }

        /// <summary>
        /// The fragment text goes right after the element name, which lets a test add attributes
        /// such as lastFragment.
        /// </summary>
        private static string Xml(byte[] packet, string fragment = "")
        {
            return "<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\"><tt:VideoAnalytics><VCData" + fragment + ">"
                + Convert.ToBase64String(packet) + "</VCData></tt:VideoAnalytics></tt:MetadataStream>";
        }

        [Fact]
        public void APacketFromTheMetadataDecodesIntoWhatTheOverlayReads()
        {
            byte[] packet = new Packet()
                .Object(12, 1 | 2, 1)
                .Counter(1, 42, "Gate")
                .Block(3, w =>
                {
                    // The first test reads this rule back as key 5 with a single primitive, so the
                    // second byte is that primitive count.
                    w.Write((byte)5); w.Write((byte)1);
                    w.Write("Route 1"); w.Write((byte)2);
                    Packet.Points(w, 0.1f, 0.5f, 0.9f, 0.5f);
                    // The test expects the value 2 followed by two floats, and reads back element
                    // 1 as 0.1.
                    w.Write((byte)2); w.Write(0.05f); w.Write(0.1f);
                })
                .Position(12.35)
                .Block(5, w => w.Write((byte)EVCD_TrackerState.DOME_AUTO))
                .Block(6, w => w.Write((byte)EVCD_DomeStatus.TRACKING))
                .Bytes;
            // GetVCData sets this through ref from the VCData element, and the result is then
            // handed to decodePacket.
            bool isLastFrag = false;
            var decoder = new CVCDDecoder();

            Assert.True(decoder.decodePacket(MetadataExtractor.GetVCData(Xml(packet), ref isLastFrag), isLastFrag));

            VCDObject obj = Assert.Single(decoder.getObjects()).Value;
            Assert.Equal(12u, obj.m_objectId);
            Assert.True(obj.m_isInView && obj.m_isTracked && !obj.m_isThermal && obj.m_isAlarming);
            Assert.Equal("Car", obj.m_class);
            Assert.Equal(0.4, obj.m_bbBottom, 6);
            Assert.Equal(3, obj.getShape().Count);
            Assert.Equal(0.75, obj.getTrajectory()[1].Value, 6);
            VCDCounter counter = decoder.getCounters()[1];
            Assert.Equal("Gate: 42", counter.m_name + ": " + counter.m_value);
            VCDPrimitive route = Assert.Single(decoder.getRules()[5].getPrmitive());
            Assert.Equal("Route 1", route.m_primitiveName);
            Assert.Equal("2", route.m_primitiveDirection.ToString());
            Assert.Equal(0.9, route.getPoints()[1].Key, 6);
            Assert.Equal(0.1, Convert.ToDouble(route.m_primitiveDistance[1]), 6);
            VCDCamPos position = decoder.getCameraPos();
            Assert.True(position.m_isWCS);
            Assert.Equal("POINT (12.35 48.10)", string.Format("POINT ({0:0.00} {1:0.00})", position.m_longitude, position.m_latitude));
            Assert.Equal(270, position.m_panAngle);
            Assert.Equal(EVCD_TrackerState.DOME_AUTO, decoder.getAutoTrackerMode());
            Assert.Equal(EVCD_DomeStatus.TRACKING, decoder.getDomeStatus());
        }

        [Fact]
        public void ExtractorTakesThePacketAndItsFragmentFlagOrNothing()
        {
            bool isLastFrag = true;

            // lastFragment="false" clears the flag, even though the caller passed true.
            Assert.Equal(new byte[] { 1, 2 }, MetadataExtractor.GetVCData(Xml(new byte[] { 1, 2 }, " lastFragment=\"false\""), ref isLastFrag));
            Assert.False(isLastFrag);
            // Null is returned when there is no VCData element, when its text is not valid base64,
            // and when the element is never closed.
            Assert.Null(MetadataExtractor.GetVCData("<tt:MetadataStream xmlns:tt=\"x\"/>", ref isLastFrag));
            Assert.Null(MetadataExtractor.GetVCData("<VCData>not base64!</VCData>", ref isLastFrag));
            Assert.Null(MetadataExtractor.GetVCData("<VCData>", ref isLastFrag));
        }

        [Fact]
        public void FragmentsAreGatheredUntilTheLast()
        {
            byte[] packet = new Packet().Object(1, 1, 0).Bytes;
            var decoder = new CVCDDecoder();

            // Ten bytes cover the four-byte header, the three-byte block header and only three
            // body bytes. So nothing is decoded and no objects appear until the final piece
            // arrives.
            Assert.False(decoder.decodePacket(packet.Take(10).ToArray(), false));
            Assert.Empty(decoder.getObjects());
            Assert.True(decoder.decodePacket(packet.Skip(10).ToArray(), true));

            Assert.Equal(1u, Assert.Single(decoder.getObjects()).Key);
        }

        [Fact]
        public void MalformedOrEmptyDataKeepsTheLastValues()
        {
            byte[] good = new Packet().Object(1, 1, 0).Counter(1, 5, "C").Bytes;
            var decoder = new CVCDDecoder();
            decoder.decodePacket(good, true);

            Assert.False(decoder.decodePacket(null, true));
            Assert.False(decoder.decodePacket(new byte[0], true));
            // Dropping the last byte cuts off the end of the counter's name string.
            Assert.False(decoder.decodePacket(good.Take(good.Length - 1).ToArray(), true));
            // Here only the first magic byte differs, 'X' in place of 'V'.
            Assert.False(decoder.decodePacket(new byte[] { (byte)'X', (byte)'C', (byte)'D', 1 }, true));
            Assert.False(decoder.decodePacket(new Packet().Object(2, 1, 9).Bytes, true));
            // The tracker-mode block is declared empty, so the byte it needs is missing.
            Assert.False(decoder.decodePacket(new Packet().Block(5, w => { }).Bytes, true));

            // After each of these rejected packets, the objects and counters from the good packet
            // must still be there.
            Assert.Equal(1u, Assert.Single(decoder.getObjects()).Key);
            Assert.Equal(5u, decoder.getCounters()[1].m_value);
            // An unknown block type with a four-byte body is still accepted. Because the packet
            // has no object block, the object list ends up empty.
            Assert.True(decoder.decodePacket(new Packet().Block(99, w => w.Write(7)).Bytes, true));
            Assert.Empty(decoder.getObjects());
        }

        [Fact]
        public void ObjectsAreReplacedWhileTheOtherValuesStayUntilAPacketCarriesThem()
        {
            var decoder = new CVCDDecoder();
            decoder.decodePacket(new Packet().Object(1, 1, 0).Counter(1, 5, "C").Position(12.35).Bytes, true);
            VCDCamPos first = decoder.getCameraPos();

            decoder.decodePacket(new Packet().Object(2, 1, 0).Counter(2, 6, "D").Position(12.35).Bytes, true);

            Assert.Equal(2u, Assert.Single(decoder.getObjects()).Key);
            Assert.Equal(new byte[] { 1, 2 }, decoder.getCounters().Keys.OrderBy(k => k));
            // The second position carries the same values, so the instance from the first packet
            // stays in place. The next packet's different longitude replaces it.
            Assert.Same(first, decoder.getCameraPos());

            decoder.decodePacket(new Packet().Position(12.5).Bytes, true);

            Assert.NotSame(first, decoder.getCameraPos());
            Assert.Equal(12.5, decoder.getCameraPos().m_longitude);
        }

        [Fact]
        public void AlarmMapKeepsMapTraitsOrderAndCleansOutObjectsThatLeave()
        {
            var decoder = new CVCDDecoder();

            decoder.decodePacket(new Packet().Object(7, 1, 1).Object(3, 1, 0).Object(5, 1, 1).Bytes, true);

            // The objects arrive as 7, 3, 5 but come back sorted by key.
            Assert.Equal(new uint[] { 3, 5, 7 }, decoder.getObjects().Keys);
            Assert.Equal(new[] { false, true, true }, decoder.getObjects().Values.Select(o => o.m_isAlarming));

            var traits = new MapTraits();
            var alarm = new GenericPair<uint, CVCDDecoder.CVCDAlarmTypes>(5, CVCDDecoder.CVCDAlarmTypes.ALARM);
            var none = new GenericPair<uint, CVCDDecoder.CVCDAlarmTypes>(5, CVCDDecoder.CVCDAlarmTypes.NO_ALARM);
            Assert.True(traits.key_comp()(3, 5));
            // value_comp compares only the keys, so two pairs with key 5 and different alarm types
            // are each not less than the other.
            Assert.False(traits.value_comp()(alarm, none) || traits.value_comp()(none, alarm));
            // With a greater-than key comparer, key 5 sorts before key 3.
            Assert.True(new MapTraits((l, r) => l > r).value_comp()(alarm, new GenericPair<uint, CVCDDecoder.CVCDAlarmTypes>(3, 0)));
            // unmake_value resets both parts of the pair in place: the key to 0 and the alarm to
            // NO_ALARM.
            MapTraits.unmake_value(ref alarm);
            Assert.Equal(0u, alarm.first);
            Assert.Equal(CVCDDecoder.CVCDAlarmTypes.NO_ALARM, alarm.second);
        }
    }
}
