// Stand-in for the STL/CLR support types that the decoder's map traits name (Mono has no
// STL/CLR assembly): a two-argument delegate and a pair with public fields.
namespace Microsoft.VisualC.StlClr
{
    public delegate TResult BinaryDelegate<TArg1, TArg2, TResult>(TArg1 left, TArg2 right);

    public class GenericPair<TValue1, TValue2>
    {
        public TValue1 first;
        public TValue2 second;

        public GenericPair(TValue1 first, TValue2 second)
        {
            this.first = first;
            this.second = second;
        }
    }
}
