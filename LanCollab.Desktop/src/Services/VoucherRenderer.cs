/*
 * Plain data holders for one laid-out voucher page: text rows of label/value cells, rows of image
 * cells, and the table's position and width.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;

namespace LanCollab.Desktop.Services;

/// <summary>一页排版结果（续页只有续表；仅非续表在首页渲染标题）。</summary>
public class VoucherPageLayout
{
    public string Title = "";
    public bool IsContinuation;
    public List<VoucherRow> Rows = new();
    public List<VoucherImageRow> ImageRows = new();
    /// <summary>
    /// TableY has no initializer, so it stays 0 until the layout sets it.
    /// </summary>
    public double TableY;
    public double TableX = 50, TableW = 694;
}

public class VoucherRow
{
    public List<VoucherCell> Cells = new();
    /// <summary>
    /// Text rows default to height 44 and image rows to 220 unless the layout overrides them.
    /// </summary>
    public double Height = 44;
}
public class VoucherCell { public string Label = ""; public string Value = ""; public bool MultiLine; }
public class VoucherImageRow { public List<VoucherImageCell> Cells = new(); public double Height = 220; }
public class VoucherImageCell { public string Path = ""; }
