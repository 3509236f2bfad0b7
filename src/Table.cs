namespace Fennevio.AppProtect
{
    public class Table
    {
        internal nint pointer;

        internal Table(nint pointer)
        {
            this.pointer = pointer;
        }
    }
}
