// Stand-in for the Excel object model's enums (not the real interop assembly): the members the
// add-in names, with Excel's values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlSortOrder { xlAscending = 1, xlDescending = 2 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }
    public enum XlConsolidationFunction { xlSum = -4157 }
    public enum XlSummaryRow { xlSummaryAbove = 0, xlSummaryBelow = 1 }
    public enum XlCellType { xlCellTypeFormulas = -4123 }
    public enum XlListObjectSourceType { xlSrcRange = 1 }
    public enum XlTotalsCalculation { xlTotalsCalculationNone = 0, xlTotalsCalculationSum = 1 }
    public enum XlPivotTableSourceType { xlDatabase = 1, xlExternal = 2 }
    public enum XlPivotFieldOrientation { xlHidden = 0, xlRowField = 1, xlColumnField = 2, xlPageField = 3, xlDataField = 4 }
    public enum XlCmdType { xlCmdSql = 2 }
    public enum XlVAlign { xlVAlignCenter = -4108 }
    public enum XlHAlign { xlHAlignLeft = -4131 }
    public enum XlBorderWeight { xlThin = 2, xlThick = 4 }
    public enum XlBordersIndex { xlEdgeLeft = 7 }
    public enum XlPlacement { xlMoveAndSize = 1, xlFreeFloating = 3 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0 }
    public enum XlPivotFilterType { xlTopCount = 1 }
    public enum XlLayoutRowType { xlTabularRow = 1 }
    public enum XlPivotFieldRepeatLabels { xlDoNotRepeatLabels = 1, xlRepeatLabels = 2 }
    public enum XlChartType { xlColumnClustered = 51, xlBarClustered = 57, xlLineMarkers = 65, xlPie = 5, xlDoughnut = -4120, xlArea = 1 }
    public enum XlLegendPosition { xlLegendPositionBottom = -4107 }
    public enum XlAxisType { xlCategory = 1, xlValue = 2 }
    public enum XlAxisCrosses { xlAxisCrossesMaximum = 2 }
    public enum XlWBATemplate { xlWBATWorksheet = -4167 }
    public enum XlPasteType { xlPasteFormats = -4122, xlPasteValuesAndNumberFormats = 12, xlPasteColumnWidths = 8 }
    public enum XlFileFormat { xlOpenXMLWorkbook = 51 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlFindLookIn { xlValues = -4163 }
    public enum XlLookAt { xlWhole = 1, xlPart = 2 }
    public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }
    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
    public enum XlPageOrientation { xlPortrait = 1, xlLandscape = 2 }
    public enum XlCutCopyMode { xlCopy = 1, xlCut = 2 }

    public delegate void AppEvents_SheetBeforeDoubleClickEventHandler(object Sh, Range Target, ref bool Cancel);
}
