/*
 * Declares a two-member enum whose members are fixed to 0 and 1.
 */
namespace RALDAZA
{
    public enum TypeMessage
    {
        TM = 0,

        IM = 1
    }
}
