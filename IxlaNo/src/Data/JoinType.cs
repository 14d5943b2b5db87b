/*
 * Join kinds passed in when table or join descriptions are rendered.
 */
namespace IxlaNo.Data
{
    public enum JoinType
    {
        Inner,
        Left,
        LeftOrInner
    }
}
