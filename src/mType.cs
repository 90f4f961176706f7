namespace SikiRaku
{
    /// <summary>
    /// The kind of structure an oBox holds. Line is the plain row box that only holds baseFormula.
    /// </summary>
    public enum mType
    {
        Unset,
        Line,
        Func,
        Fenced,
        Table,
        Frac,
        Sqrt,
        Root,
        Sup,
        Sub,
        Sub_Log,
        Over,
        Under,
        UnderOver,
        SubSup,
        SubSup_Integral,
        Compliment,
        Multiscripts
    }
}
