namespace Kingshop.Entity
{
    public enum NoteTypeEx
    {
        None
    }
}
