/*
 * An inclusive range of comment numbers; Contains is false whenever StartNumber exceeds
 * LastNumber.
 */
namespace Ixrodor
{
    public struct CommentRange
    {
        public int StartNumber;
        public int LastNumber;

        public bool Contains(int p)
        {
            return (StartNumber <= p && p <= LastNumber);
        }
    }
}
