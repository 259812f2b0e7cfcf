// Stand-in for the maker's FENDALIO.OfficeWrappers.OfficeWrapperEnums, with the spreadsheet's
// sheet visibility values.
namespace FENDALIO.OfficeWrappers.OfficeWrapperEnums
{
    public enum ExcelSheetVisibility
    {
        xlSheetVisible = -1,
        xlSheetHidden = 0,
        xlSheetVeryHidden = 2
    }

    public enum RowsColumnsMode
    {
        Rows,
        Columns
    }
}
