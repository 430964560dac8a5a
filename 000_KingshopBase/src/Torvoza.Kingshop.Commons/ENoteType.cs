namespace Torvoza.Kingshop.Commons
{
    public enum ENoteType
    {
        DontNeedNote,
        NeedNote
    }
}
