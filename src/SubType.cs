namespace SikiRaku
{
    /// <summary>
    /// Marks an oBox with a role inside its parent. Cell is a table cell that is exported as mtd.
    /// </summary>
    public enum SubType
    {
        None,
        Cell
    }
}
