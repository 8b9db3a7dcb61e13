using NPOI.HSSF.Model;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Runtime.InteropServices;

namespace InteropNPOI
{
    /// <summary>
    /// Excel操作接口
    /// </summary>
    [ComVisible(true)]
    [Guid("0D91C882-ECCE-470C-AE1B-11397DA77026")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcel
    {
        #region 基础操作
        /// <summary>
        /// 打开
        /// </summary>
        /// <param name="fileName"></param>
        void Open(string fileName);
        /// <summary>
        /// 保存
        /// </summary>
        void Save();
        /// <summary>
        /// 关闭
        /// </summary>
        void Close();
        /// <summary>
        /// 释放
        /// </summary>
        void Dispose();
        #endregion

        #region 范围
        /// <summary>
        /// 名称范围数量
        /// </summary>
        /// <returns></returns>
        int GetNumberOfRangeNames();
        /// <summary>
        /// 按顺序获取范围名称
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        string GetRangeNameAt(int index);
        /// <summary>
        /// 获取范围值
        /// </summary>
        /// <param name="rangeName"></param>
        /// <returns></returns>
        object GetValueRangeName(string rangeName);
        /// <summary>
        /// 根据行列号获取范围值
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        object GetValue(int rowIndex, int columnIndex);
        /// <summary>
        /// 根据范围名称获取工作表索引值
        /// </summary>
        /// <param name="rangeName"></param>
        /// <returns></returns>
        int GetWorksheetIndexByNamedRangeName(string rangeName);
        /// <summary>
        /// 根据范围名称获取工作表
        /// </summary>
        /// <param name="rangeName"></param>
        /// <returns></returns>
        ISheet GetWorksheetByNamedRangeName(string rangeName);
        /// <summary>
        /// 根据范围名称获取行号
        /// </summary>
        /// <param name="rangeName"></param>
        /// <returns></returns>
        int GetRowByNamedRangeName(string rangeName);
        /// <summary>
        /// 根据范围名称获取列号
        /// </summary>
        /// <param name="rangeName"></param>
        /// <returns></returns>
        int GetColumnByNamedRangeName(string rangeName);
        /// <summary>
        /// 设置范围值
        /// </summary>
        /// <param name="rangeName"></param>
        /// <param name="value"></param>
        void SetValueByNamedRangeName(string rangeName, object value);
        /// <summary>
        /// 设置范围值
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <param name="value"></param>
        void SetValue(int sheetIndex, int rowIndex, int columnIndex, object value);
        /// <summary>
        /// 设置字体样式为斜体
        /// </summary>
        /// <param name="rangeName"></param>
        void SetFontItalicByNamedRangeName(string rangeName);
        /// <summary>
        /// 将MS Excel颜色近似为最近的索引颜色
        /// </summary>
        /// <param name="msExcelColor"></param>
        /// <returns></returns>
        short ApproximateColorIndex(int msExcelColor);
        /// <summary>
        /// 设置单元格背景色
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <param name="indexedColor"></param>
        void SetCellBackgroundColor(int sheetIndex, int rowIndex,int columnIndex, short indexedColor);
        /// <summary>
        /// 设置字体色
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <param name="rgbColor"></param>
        void SetFontColor(int sheetIndex, int rowIndex, int columnIndex, short rgbColor);
        /// <summary>
        /// 设置字体大小
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <param name="fontSize"></param>
        void SetFontSize(int sheetIndex, int rowIndex, int columnIndex, short fontSize);
        /// <summary>
        /// 设置字体为斜体
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        void SetFontItalic(int sheetIndex, int rowIndex, int columnIndex);
        /// <summary>
        /// 设置字体为粗体
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        void SetFontBold(int sheetIndex, int rowIndex, int columnIndex);
        /// <summary>
        /// 设置字体为下划线
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        void SetFontUnderline(int sheetIndex, int rowIndex, int columnIndex);
        /// <summary>
        /// 设置字体为带删除线
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        void SetFontStrikethrough(int sheetIndex, int rowIndex, int columnIndex);
        /// <summary>
        /// 复制并插入行
        /// </summary>
        /// <param name="rangeName"></param>
        /// <param name="totalRows"></param>
        void CopyAndInsertRowsByNamedRangeName(string rangeName, int totalRows);
        /// <summary>
        /// 按行复制并插入
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="sourceRowIndex"></param>
        /// <param name="destinationRowIndex"></param>
        void CopyAndInsertRow(int sheetIndex, int sourceRowIndex, int destinationRowIndex);
        /// <summary>
        /// 工作表保护
        /// </summary>
        /// <param name="password"></param>
        void ProtectSheets(string password);
        #endregion
    }
}
