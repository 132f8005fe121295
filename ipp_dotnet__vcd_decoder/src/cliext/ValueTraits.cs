using ipp_dotnet__vcd_decoder;

namespace cliext
{
    /// <summary>
    /// The default key order of the decoder's alarm map: ascending object id.
    /// </summary>
    internal static class KeyOrder
    {
        public static bool LessThan(uint left, uint right)
        {
            return left < right;
        }
    }

namespace impl
{
    /// <summary>
    /// Clean-up of a map key when its entry is removed.
    /// </summary>
    internal static class UIntValueTraits
    {
        public static void unmake_value(ref uint value)
        {
            value = 0;
        }
    }

    /// <summary>
    /// Clean-up of a map value when its entry is removed.
    /// </summary>
    internal static class AlarmTypeValueTraits
    {
        public static void unmake_value(ref CVCDDecoder.CVCDAlarmTypes value)
        {
            value = CVCDDecoder.CVCDAlarmTypes.NO_ALARM;
        }
    }
}
}
