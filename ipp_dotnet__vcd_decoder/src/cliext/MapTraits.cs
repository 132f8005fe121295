using System;
using System.Runtime.InteropServices;
using Microsoft.VisualC.StlClr;
using cliext;

namespace cliext
{
namespace impl
{ 
    /// <summary>
    /// Ordering and cleanup rules for a map keyed by uint with alarm-type values; _Multi is always
    /// false here, so keys are unique.
    /// </summary>
    internal class MapTraits
    {	// comparator object for _Pred
	internal BinaryDelegate<uint, uint, bool> comp;	
	internal Boolean _Multi;

	// CONSTRUCTOR
	public MapTraits(Microsoft.VisualC.StlClr.BinaryDelegate<uint, uint, bool> _Pred) 
		{
		comp = _Pred;
		_Multi = false;
		}

	// CONSTRUCTOR (no-args)
	public MapTraits()
		{	
		// Without a caller-supplied predicate, keys are ordered by KeyOrder.LessThan.
		comp = new BinaryDelegate<uint , uint, bool> (KeyOrder.LessThan);
		_Multi = false;
		}

	/// <summary>
	/// Returns the comparator of keys
	/// </summary>
	public BinaryDelegate<uint, uint, bool> key_comp()
	{
		return (comp);	
	}

	/// <summary>
	/// Returns the comparator of values
	/// </summary>
	public BinaryDelegate<GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes>,
				GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes>, bool> value_comp()
	{
		// A new delegate is built on each call, but it reads comp, so it follows the same order as
		// key_comp.
		return new BinaryDelegate<GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes>,
				GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes>, bool> (_Value_compare);	
	}

	/// <summary>
	/// Returns a valid tree key as long as the value is valid
	/// </summary>
	static public uint get_key(ref GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes> _Val)
        {
		return (_Val.first);
        }

	/// <summary>
	/// Cleans out a tree pair for GC
	/// </summary>
	static public void unmake_value(ref GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes> _Val)
	{
		// Both halves of the pair are cleared through their own value traits when an entry is
		// removed.
		UIntValueTraits.unmake_value(ref _Val.first);
		AlarmTypeValueTraits.unmake_value(ref _Val.second);
	}

	/// <summary>
	/// Value comparison property
	/// </summary>
	[return:MarshalAs(UnmanagedType.U1)]
	internal Boolean _Value_compare(GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes> _Left,
					GenericPair<uint, ipp_dotnet__vcd_decoder.CVCDDecoder.CVCDAlarmTypes> _Right)
	{
		// Pairs are ordered by key alone, so two pairs with equal keys compare as equivalent
		// whatever their alarm types.
		return comp(_Left.first, _Right.first);
	}
    }
}
}
