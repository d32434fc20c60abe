/*
 * Numbers the SQL join kinds from 1 to 5, inner through cross.
 */
namespace DatabaseLib
{
    public enum SQLJoinTypes
    {
        INNER_JOIN = 1,
        LEFT_JOIN = 2,
        RIGHT_JOIN = 3,
        FULL_JOIN = 4,
        CROSS_JOIN = 5
    }
}
