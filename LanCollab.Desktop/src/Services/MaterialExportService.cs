/*
 * Turns a voucher template and its filled-in form data into paged layouts, then renders them
 * either as PNG images or as a PDF document. Both exports call ComputeLayout first. It picks the
 * text rows the template enables, measures the multi-line rows, and spreads attached images over
 * the first page and any continuation pages. ExportImages draws each layout page onto a bitmap at
 * twice the 96-DPI page size. ExportPdf draws the same layouts through PdfSharpCore with a 0.75
 * scale, so both renderers share one pixel coordinate system, and amounts are also written out in
 * Chinese uppercase numerals by ToChineseAmount.
 */
using LanCollab.Desktop.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LanCollab.Desktop.Services
{
    /// <summary>
    /// All sizes below are in 96-DPI page pixels; the PNG renderer multiplies them by its scale and
    /// the PDF renderer maps them to points.
    /// </summary>
    public static class MaterialExportService
    {
        // ── 布局常量 ────────────
        public const int PageW = 794, PageH = 1123;  // 96 DPI A4
        /// <summary>
        /// Left, right and top margin; the table width of 694 and the table start at y 135 are both
        /// derived from it.
        /// </summary>
        public const int Margin = 50;
        public const int RowH = 44;                  // 11.65mm
        public const int ImageCellH = 220;           // 58.2mm
        public const int LabelW = 84;                // 22.3mm
        public const int PadX = 12, PadY = 8;        // 单元格内边距（px）
        public const int ImageGap = 12;              // 两列图片间距

        // ══════════════════════════════════════════
        //  布局计算：先算出所有行高/列位置，各格式共享
        // ══════════════════════════════════════════

        public static List<VoucherPageLayout> ComputeLayout(MaterialTemplate t, VoucherFormData d)
        {
            // Builds the layout shared by both export formats. A 1×1 bitmap supplies a Graphics
            // object that is used here only to measure text, so row heights are known before any
            // page is drawn. The first page always exists, even when the template enables no text
            // rows; image rows may add continuation pages after it.
            using var measureBmp = new Bitmap(1, 1);
            using var measureG = Graphics.FromImage(measureBmp);
            using var measureFont = new Font("微软雅黑", 13f);

            const int tableX = Margin, tableY = Margin + 85;  // 标题区 85px 后开始
            const int tableW = PageW - Margin * 2;         // 694px
            var first = new VoucherPageLayout
            {
                Title = string.IsNullOrWhiteSpace(t.Title) ? t.Name : t.Title,
                TableX = tableX, TableY = tableY, TableW = tableW
            };

            // ── 添加文本行 ──
            var rows = new List<VoucherRow>();
            // Height for a wrapped value: blank text keeps the standard row height; otherwise it
            // is the measured height plus top and bottom padding, never less than RowH. Example: a
            // measured height of 40.3 px gives ceil 41 + 16 = 57 px.
            double Measure(string? text, double w)
            {
                if (string.IsNullOrWhiteSpace(text)) return RowH;
                var size = measureG.MeasureString(text, measureFont, (int)w);
                return Math.Max(RowH, Math.Ceiling(size.Height) + PadY * 2);
            }
            // Adds a full-width single-cell row. Only multi rows are measured, at a wrap width of
            // 694 - 84 - 24 = 586 px; every other row is fixed at RowH, so a long single-line
            // value does not get extra height.
            void Add(string label, string? value, bool multi = false)
            {
                rows.Add(new VoucherRow
                {
                    Height = multi ? Measure(value ?? "", tableW - LabelW - PadX * 2) : RowH,
                    Cells = new() { new() { Label = label, Value = value ?? "", MultiLine = multi } }
                });
            }
            // Adds a row split into two equal label/value cells; it is never measured, so both
            // values are laid out on one line.
            void Add2(string l1, string? v1, string l2, string? v2)
            {
                rows.Add(new VoucherRow
                {
                    Height = RowH,
                    Cells = new()
                    {
                        new() { Label = l1, Value = v1 ?? "" },
                        new() { Label = l2, Value = v2 ?? "" }
                    }
                });
            }

            // Row order on the page follows the order of these checks. When both fields of a pair
            // are enabled they share one two-cell row; otherwise the enabled one gets a full-width
            // row.
            if (t.NeedApplicant && t.NeedDate) Add2("申请人", d.Applicant, "申请日期", d.Date);
            else if (t.NeedApplicant) Add("申请人", d.Applicant);
            else if (t.NeedDate) Add("申请日期", d.Date);
            if (t.NeedDepartment) Add("所属部门", d.Department);
            if (t.NeedLeaveType) Add("请假类型", d.LeaveType);
            if (t.NeedOvertimeType) Add("加班类型", d.OvertimeType);
            if (t.NeedOffTime) Add("调休", d.OffTime);
            if (t.NeedDestination) Add("出差地点", d.Destination);
            if (t.NeedTransport) Add("交通工具", d.Transport);
            // The overtime duration row appears only when the template wants it and the duration
            // text is not blank.
            if (t.NeedOvertimeHours && !string.IsNullOrWhiteSpace(d.DurationText))
                Add("加班时长", d.DurationText);
            if (t.Category == VoucherCategory.AttendanceMakeup)
            {
                // 补卡：只显示「补上班卡/补下班卡」+ 打卡时间
                if (t.NeedStartDate) Add("补卡日期", d.StartDate);
                // Makeup is split on '|' into a kind and a time. Splitting an empty string still
                // yields one empty element, so the length checks mainly cover a missing time part.
                // Example: "上班|09:05" gives the kind "上班" and the time "09:05".
                var makeupParts = (d.Makeup ?? "").Split('|');
                string makeupKind = makeupParts.Length > 0 ? (makeupParts[0] ?? "").Trim() : "";
                string makeupTime = makeupParts.Length > 1 ? (makeupParts[1] ?? "").Trim() : "";
                if (makeupKind.Length > 0)
                    Add("补卡类型", "补" + makeupKind + "卡");
                // The time row is added for every makeup voucher; a blank time falls back to the
                // fixed default text.
                Add("打卡时间", string.IsNullOrWhiteSpace(makeupTime) ? "按考勤默认班次" : makeupTime);
            }
            else if (t.NeedStartDate && t.NeedEndDate)
            {
                // Start date, end date and the duration in parentheses are joined into one
                // measured row, so the combined text can wrap instead of being cut off.
                string range = d.StartDate;
                if (!string.IsNullOrWhiteSpace(d.EndDate)) range += "  至  " + d.EndDate;
                if (!string.IsNullOrWhiteSpace(d.DurationText)) range += "（" + d.DurationText + "）";
                Add("时间", range, multi: true);
            }
            else if (t.NeedStartDate) Add("开始日期", d.StartDate);
            else if (t.NeedEndDate) Add("结束日期", d.EndDate);

            // The template can override the reason label; a blank override falls back to the
            // default label.
            if (t.NeedReason) Add(string.IsNullOrWhiteSpace(t.ReasonLabel) ? "事由" : t.ReasonLabel, d.Reason, multi: true);
            if (t.NeedAmount)
            {
                // The raw amount is kept as typed. When ToChineseAmount returns text, it is
                // appended in parentheses; when it returns an empty string, only the raw amount is
                // shown.
                var amt = (d.Amount ?? "").Trim();
                var chn = ToChineseAmount(amt);
                Add(string.IsNullOrWhiteSpace(t.AmountLabel) ? "金额" : t.AmountLabel,
                    string.IsNullOrWhiteSpace(chn) ? amt : amt + "（" + chn + "）", multi: true);
            }
            if (t.NeedInvoiceNo) Add("发票号", d.InvoiceNo);
            if (t.NeedPayee && t.NeedBank) Add2("收款人", d.Payee, "开户行", d.Bank);
            else if (t.NeedPayee) Add("收款人", d.Payee);
            else if (t.NeedBank) Add("开户行", d.Bank);
            if (t.NeedAccount) Add("收款账户", d.Account);
            if (t.NeedRemark) Add("备注", d.Remark, multi: true);

            first.Rows = rows;
            // Text rows live only on the first page; continuation pages created later carry images
            // only.
            var pages = new List<VoucherPageLayout> { first };

            // ── 图片区布局：每 2 张一行 ──
            var imgPaths = (d.Images ?? new()).Where(File.Exists).ToList();
            // Paths that do not exist on disk at layout time were filtered out above, so they
            // neither take a cell nor push rows onto a new page.
            if (t.NeedImages && imgPaths.Count > 0)
                AddImagesToPages(pages, first, imgPaths);

            return pages;
        }

        // ----------------------------------------------------------
        // 图片布局：每 2 张一行，满页则新页续表
        // ----------------------------------------------------------

        static void AddImagesToPages(List<VoucherPageLayout> pages, VoucherPageLayout first, List<string> paths)
        {
            // Where the first image row starts: at TableY on a continuation page, or 26 px below
            // the text table on the first page. RenderPage and RenderPagePdf repeat this
            // expression, so all three must change together or images will be drawn away from
            // where pagination placed them.
            double ImageStartY(VoucherPageLayout p) =>
                p.IsContinuation
                    ? p.TableY
                    : p.TableY + p.Rows.Sum(r => r.Height) + 26;

            // cur is the page being filled. i advances through the paths two at a time, and the
            // last row holds one image when the count is odd.
            VoucherPageLayout cur = first;
            int i = 0;
            while (i < paths.Count)
            {
                var imgRow = new VoucherImageRow { Height = ImageCellH };
                for (int j = 0; j < 2 && i < paths.Count; j++, i++)
                    imgRow.Cells.Add(new VoucherImageCell { Path = paths[i] });
                cur.ImageRows.Add(imgRow);

                double imgY = ImageStartY(cur);
                // Height used by the image rows on this page: 220 px per row plus a 12 px gap
                // between rows. Example for a continuation page starting at 135: four rows reach
                // 135 + 4·220 + 3·12 = 1051, which is within 1063, while a fifth reaches 1283 and
                // is moved, so such a page holds at most eight images. On a first page with no
                // text rows the start is 161, which allows three rows.
                double totalH = cur.ImageRows.Sum(r => r.Height) + (cur.ImageRows.Count - 1) * ImageGap;

                // 超出 A4 可用区域（1123-60=1063） → 最后一行移到新页
                if (imgY + totalH > PageH - 60 && cur.ImageRows.Count > 1)
                {
                    // Only the row just added is moved. The Count > 1 condition keeps the first
                    // row on a page even if it alone overflows, so a page never ends up without
                    // image rows and the loop always makes progress.
                    var lastRow = cur.ImageRows[^1];
                    cur.ImageRows.RemoveAt(cur.ImageRows.Count - 1);

                    // A continuation page starts at the same TableY as the first page, below the
                    // title area, with no text rows. The moved row
                    // becomes its first image row, and the loop keeps filling it.
                    var cont = new VoucherPageLayout
                    {
                        Title = "附件图片（续）",
                        IsContinuation = true,
                        TableX = Margin, TableY = Margin + 85, TableW = PageW - Margin * 2
                    };
                    cont.ImageRows.Add(lastRow);
                    pages.Add(cont);
                    cur = cont;
                }
            }
        }

        // ══════════════════════════════════════════
        //  导出图片（2× 分辨率补偿）
        // ══════════════════════════════════════════

        public static List<string> ExportImages(MaterialTemplate t, VoucherFormData d,
            string targetFolder = "")
        {
            var files = new List<string>();
            // Lays out once, then renders each page to its own PNG; the returned list holds the
            // file paths in page order.
            var pages = ComputeLayout(t, d);

            // Without a target folder, a new folder under the system temp path is used. Its name
            // is the current time to the second plus the first six hex characters of a new GUID,
            // which keeps exports made in the same second apart.
            var outFolder = string.IsNullOrWhiteSpace(targetFolder)
                ? Path.Combine(Path.GetTempPath(), "lancollab_vouchers",
                               DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
                               Guid.NewGuid().ToString("N")[..6])
                : targetFolder;
            Directory.CreateDirectory(outFolder);

            int n = 1;
            int bmpW = PageW * 2, bmpH = PageH * 2;  // 2× 分辨率
            foreach (var page in pages)
            {
                // The bitmap is 1588×2246 pixels. At 96 DPI that is twice A4, and the scale passed
                // to RenderPage is what doubles every coordinate and font size to fill it.
                using var bmp = new Bitmap(bmpW, bmpH);
                bmp.SetResolution(96, 96);
                using var g = Graphics.FromImage(bmp);
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Scale 2.0 must match the 2× bitmap size above; any other pairing would leave an
                // empty margin or crop the page.
                RenderPage(g, page, scale: 2.0);

                // Files are numbered from 1 in page order.
                string path = Path.Combine(outFolder, $"voucher_p{n}.png");
                bmp.Save(path, ImageFormat.Png);
                files.Add(path);
                n++;
            }
            return files;
        }

        /// <summary>
        /// Draws one layout page with GDI+. Every layout value is in 96-DPI page pixels and is
        /// multiplied by s here; fonts use GraphicsUnit.Pixel so they scale by the same factor.
        /// </summary>
        static void RenderPage(Graphics g, VoucherPageLayout page, double scale)
        {
            float s = (float)scale;

            // Pen widths scale with s but have lower bounds, so lines stay visible at small
            // scales.
            var borderPen = new Pen(Color.FromArgb(255, 30, 35, 50), Math.Max(1f, 1 * s));
            var cellPen = new Pen(Color.FromArgb(255, 140, 150, 175), Math.Max(0.5f, 0.6f * s));
            var titleBorderPen = new Pen(Color.FromArgb(255, 30, 35, 50), Math.Max(1.4f, 1.6f * s));
            var textBrush = new SolidBrush(Color.FromArgb(255, 30, 35, 50));

            // Label and value fonts have the same size and weight in the PNG output.
            using var labelFont = new Font("微软雅黑", 13f * s, FontStyle.Bold, GraphicsUnit.Pixel);
            using var valueFont = new Font("微软雅黑", 13f * s, FontStyle.Bold, GraphicsUnit.Pixel);
            using var imgLabelFont = new Font("微软雅黑", 12f * s, FontStyle.Bold, GraphicsUnit.Pixel);

            // ── 标题 ──
            float titleY = 25 * s;
            // A blank title skips both the heading and its double rule. With s = 2 the title box
            // spans y 50–150, and the rules sit at 146 and 154 bitmap pixels; the first offset of
            // 4 is not multiplied by s.
            if (!string.IsNullOrWhiteSpace(page.Title))
            {
                using var titleFont = new Font("微软雅黑", 22f * s, FontStyle.Bold, GraphicsUnit.Pixel);
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
                g.DrawString(page.Title, titleFont, textBrush,
                    new RectangleF(0, titleY, PageW * s, 50 * s), sf);
                float lineY = titleY + 50 * s - 4;
                g.DrawLine(titleBorderPen, Margin * s, lineY, (PageW - Margin) * s, lineY);
                float lineY2 = lineY + 4 * s;
                g.DrawLine(titleBorderPen, Margin * s, lineY2, (PageW - Margin) * s, lineY2);
            }

            // ── 文字信息行 ──
            if (page.Rows.Count > 0)
            {
                // Rows are stacked from TableY. Each row's bottom becomes the next row's top, and
                // the final rowY sets the height of the outer border.
                double rowY = page.TableY;
                foreach (var row in page.Rows)
                {
                    double rowH = row.Height;
                    double bottom = rowY + rowH;
                    // TableW is a double, so this is floating-point division. With three cells
                    // the fractional part of each column width is kept.
                    double colW = page.TableW / row.Cells.Count;

                    // 行底线
                    g.DrawLine(cellPen,
                        (float)page.TableX * s, (float)bottom * s,
                        (float)(page.TableX + page.TableW) * s, (float)bottom * s);

                    // cx walks across the cells. A vertical divider is drawn before every cell
                    // except the first, and the outer edges come from the border rectangle.
                    double cx = page.TableX;
                    for (int i = 0; i < row.Cells.Count; i++)
                    {
                        var cell = row.Cells[i];
                        if (i > 0)
                            g.DrawLine(cellPen,
                                (float)cx * s, (float)rowY * s,
                                (float)cx * s, (float)bottom * s);

                        // 标签
                        float labelY = (float)((rowY + (rowH - 15.6) / 2) * s);
                        // The label sits in a 15.6 px high box centred vertically in the row; for
                        // a 44 px row its top is 14.2 px below the row top. Its width runs from
                        // PadX to LabelW.
                        var labelRect = new RectangleF(
                            (float)(cx + PadX) * s, labelY,
                            (LabelW - PadX) * s, 15.6f * s);
                        var labelSf = new StringFormat
                        {
                            LineAlignment = StringAlignment.Near,
                            Alignment = StringAlignment.Near
                        };
                        g.DrawString(cell.Label + "：", labelFont, textBrush, labelRect, labelSf);

                        // 值
                        bool wrapValue = cell.MultiLine && rowH > RowH;
                        // Only a multi-line cell in a row taller than RowH gets a box covering the
                        // padded row height. Every other value shares the label's 15.6 px line and
                        // is cut with an ellipsis if too long. Value text starts at LabelW, so a
                        // full-width row gives 694 - 84 - 12 = 598 px of value width.
                        var valueRect = new RectangleF(
                            (float)(cx + LabelW) * s, wrapValue ? (float)((rowY + PadY) * s) : labelY,
                            (float)(colW - LabelW - PadX) * s, wrapValue ? (float)((rowH - PadY * 2) * s) : 15.6f * s);
                        var valueSf = new StringFormat
                        {
                            LineAlignment = StringAlignment.Near,
                            Alignment = StringAlignment.Near,
                            Trimming = StringTrimming.EllipsisCharacter
                        };
                        g.DrawString(cell.Value ?? "", valueFont, textBrush, valueRect, valueSf);

                        cx += colW;
                    }
                    rowY = bottom;
                }

                // 外边框
                g.DrawRectangle(borderPen,
                    (float)page.TableX * s, (float)page.TableY * s,
                    (float)page.TableW * s, (float)(rowY - page.TableY) * s);
            }

            // ── 附件图片 ──
            double imgStartY = page.IsContinuation
                ? page.TableY
                : page.TableY + page.Rows.Sum(r => r.Height) + 26;

            // The caption and its divider sit above imgStartY: the caption starts 22 px above it,
            // and the divider lies 4 px above the first image row.
            if (page.ImageRows.Count > 0)
            {
                // "附件图片" 标签
                double labelY = imgStartY - 22;
                string title = page.IsContinuation ? "附件图片（续）" : "附件图片";
                g.DrawString(title, imgLabelFont, textBrush,
                    (float)(page.TableX * s), (float)(labelY * s));

                // 分割线
                g.DrawLine(cellPen,
                    (float)page.TableX * s, (float)(labelY + 18) * s,
                    (float)(page.TableX + page.TableW) * s, (float)(labelY + 18) * s);

                // Two equal columns with the gap between them: (694 - 12) / 2 = 341 px each, so
                // the second column starts at 50 + 353 = 403.
                double colW = (page.TableW - ImageGap) / 2.0;
                double curY = imgStartY;

                for (int r = 0; r < page.ImageRows.Count; r++)
                {
                    var imgRow = page.ImageRows[r];
                    for (int c = 0; c < imgRow.Cells.Count; c++)
                    {
                        var cell = imgRow.Cells[c];
                        double cellX = page.TableX + c * (colW + ImageGap);

                        // 图片框（带边框）
                        g.DrawRectangle(borderPen,
                            (float)cellX * s, (float)curY * s,
                            (float)colW * s, (float)imgRow.Height * s);

                        // 实际图片
                        DrawImage(g, cell.Path, cellX, curY, colW, imgRow.Height, s);
                    }
                    // Each row advances by its own height plus the gap, matching the height total
                    // used during pagination.
                    curY += imgRow.Height + ImageGap;
                }
            }
        }

        /// <summary>
        /// Draws an image scaled to fit inside the cell with 6 px padding on every side, keeping
        /// its aspect ratio and centring it. Missing files are skipped, and any exception while
        /// loading or drawing is swallowed, leaving only the framed empty cell.
        /// </summary>
        static void DrawImage(Graphics g, string path, double x, double y, double w, double h, float s)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try
            {
                using var img = Image.FromFile(path);
                double pad = 6;
                double innerW = w - pad * 2;
                double innerH = h - pad * 2;
                double imgR = (double)img.Width / img.Height;
                double fitW, fitH;
                // Fit test: if scaling to the inner width keeps the height within bounds, width is
                // the limit; otherwise height is. Example: a 4000×3000 image in a 341×220 cell has
                // an inner area of 329×208. Since 329 / 1.333 = 246.8 exceeds 208, the image is
                // drawn at 277.3×208, offset 31.8 px from the cell's left edge.
                if (innerW / imgR <= innerH) { fitW = innerW; fitH = innerW / imgR; }
                else { fitH = innerH; fitW = innerH * imgR; }

                double ix = x + (w - fitW) / 2.0;
                double iy = y + (h - fitH) / 2.0;
                g.DrawImage(img,
                    (float)ix * s, (float)iy * s,
                    (float)fitW * s, (float)fitH * s);
            }
            catch { }
        }

        // ══════════════════════════════════════════
        //  导出 PDF（PdfSharpCore）
        // ══════════════════════════════════════════

        public static string ExportPdf(MaterialTemplate t, VoucherFormData d, string targetFolder)
        {
            // Uses the same layout as the PNG export, so both formats paginate identically.
            var pages = ComputeLayout(t, d);
            using var doc = new PdfSharpCore.Pdf.PdfDocument();

            foreach (var page in pages)
            {
                var pdfPage = doc.AddPage();
                // Page size converts 96-DPI pixels to points (×72/96): 794 → 595.5 pt and 1123 →
                // 842.25 pt.
                pdfPage.Width = PdfSharpCore.Drawing.XUnit.FromPoint(PageW * 72.0 / 96.0);
                pdfPage.Height = PdfSharpCore.Drawing.XUnit.FromPoint(PageH * 72.0 / 96.0);
                using var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(pdfPage);
                // Scaling by 0.75 lets RenderPagePdf draw directly in the layout's pixel
                // coordinates.
                gfx.ScaleTransform(72.0 / 96.0);
                RenderPagePdf(gfx, page);
            }

            // The folder is created only after all pages are drawn; the file name carries the
            // current time to the second.
            Directory.CreateDirectory(targetFolder);
            string path = Path.Combine(targetFolder, $"voucher_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
            doc.Save(path);
            return path;
        }

        /// <summary>
        /// PDF counterpart of RenderPage, drawing at unscaled layout coordinates. It follows the
        /// same row stacking, column splitting and image placement, but uses its own title
        /// position, a single title rule and a regular-weight value font.
        /// </summary>
        static void RenderPagePdf(PdfSharpCore.Drawing.XGraphics gfx, VoucherPageLayout page)
        {
            var borderPen = new PdfSharpCore.Drawing.XPen(
                PdfSharpCore.Drawing.XColor.FromArgb(255, 30, 35, 50), 1.0);
            var cellPen = new PdfSharpCore.Drawing.XPen(
                PdfSharpCore.Drawing.XColor.FromArgb(255, 140, 150, 175), 0.5);
            var titleBorderPen = new PdfSharpCore.Drawing.XPen(
                PdfSharpCore.Drawing.XColor.FromArgb(255, 30, 35, 50), 1.5);

            var labelFont = new PdfSharpCore.Drawing.XFont("微软雅黑", 13,
                PdfSharpCore.Drawing.XFontStyle.Bold);
            var valueFont = new PdfSharpCore.Drawing.XFont("微软雅黑", 13,
                PdfSharpCore.Drawing.XFontStyle.Regular);
            var imgLabelFont = new PdfSharpCore.Drawing.XFont("微软雅黑", 12,
                PdfSharpCore.Drawing.XFontStyle.Bold);
            var titleFont = new PdfSharpCore.Drawing.XFont("微软雅黑", 26,
                PdfSharpCore.Drawing.XFontStyle.Bold);
            var textBrush = new PdfSharpCore.Drawing.XSolidBrush(
                PdfSharpCore.Drawing.XColor.FromArgb(255, 30, 35, 50));

            // 标题（坐标按 96 DPI 布局，Y 从上向下）
            if (!string.IsNullOrWhiteSpace(page.Title))
            {
                // The title is centred in a fixed box from y 55 to 105 and underlined once at 109;
                // these numbers do not follow TableY.
                var sf = PdfSharpCore.Drawing.XStringFormats.Center;
                gfx.DrawString(page.Title, titleFont, textBrush,
                    new PdfSharpCore.Drawing.XRect(0, 55, PageW, 50), sf);
                gfx.DrawLine(titleBorderPen, Margin, 109, PageW - Margin, 109);
            }

            if (page.Rows.Count > 0)
            {
                double rowY = page.TableY;
                foreach (var row in page.Rows)
                {
                    double rowH = row.Height;
                    double bottom = rowY + rowH;
                    double colW = page.TableW / row.Cells.Count;

                    gfx.DrawLine(cellPen,
                        page.TableX, bottom,
                        page.TableX + page.TableW, bottom);

                    double cx = page.TableX;
                    for (int i = 0; i < row.Cells.Count; i++)
                    {
                        var cell = row.Cells[i];
                        if (i > 0)
                            gfx.DrawLine(cellPen, cx, rowY, cx, bottom);

                        // The label is placed at a point PadY + 13 = 21 px below the row top
                        // rather than centred in the row.
                        gfx.DrawString(cell.Label + "：", labelFont, textBrush,
                            new PdfSharpCore.Drawing.XPoint(cx + PadX, rowY + PadY + 13));
                        // Unlike the PNG path, the PDF value box covers the full row height, and
                        // multi-line cells align to the top and are wrapped to the box width.
                        var valueBox = new PdfSharpCore.Drawing.XRect(cx + LabelW, rowY + PadY,
                                colW - LabelW - PadX, rowH - PadY * 2);
                        // Multi-line values go through DrawWrappedPdf whatever the row height;
                        // single-line values are centred vertically in the padded box.
                        if (cell.MultiLine)
                            DrawWrappedPdf(gfx, cell.Value ?? "", valueFont, textBrush, valueBox);
                        else
                            gfx.DrawString(cell.Value ?? "", valueFont, textBrush, valueBox,
                                PdfSharpCore.Drawing.XStringFormats.CenterLeft);

                        cx += colW;
                    }
                    rowY = bottom;
                }
                gfx.DrawRectangle(borderPen,
                    page.TableX, page.TableY,
                    page.TableW, rowY - page.TableY);
            }

            // Same start position as ImageStartY in AddImagesToPages.
            double imgStartY = page.IsContinuation
                ? page.TableY
                : page.TableY + page.Rows.Sum(r => r.Height) + 26;

            if (page.ImageRows.Count > 0)
            {
                double labelY = imgStartY - 22;
                string title = page.IsContinuation ? "附件图片（续）" : "附件图片";
                gfx.DrawString(title, imgLabelFont, textBrush,
                    new PdfSharpCore.Drawing.XPoint(page.TableX, labelY + 12));
                gfx.DrawLine(cellPen,
                    page.TableX, labelY + 18,
                    page.TableX + page.TableW, labelY + 18);

                double colW = (page.TableW - ImageGap) / 2.0;
                double curY = imgStartY;

                for (int r = 0; r < page.ImageRows.Count; r++)
                {
                    var imgRow = page.ImageRows[r];
                    for (int c = 0; c < imgRow.Cells.Count; c++)
                    {
                        var cell = imgRow.Cells[c];
                        double cellX = page.TableX + c * (colW + ImageGap);

                        gfx.DrawRectangle(borderPen, cellX, curY, colW, imgRow.Height);

                        // A missing file leaves the framed cell empty, and load or draw errors are
                        // swallowed the same way.
                        if (File.Exists(cell.Path))
                        {
                            try
                            {
                                using var img = PdfSharpCore.Drawing.XImage.FromFile(cell.Path);
                                // 6 px padding per side, as in DrawImage. The pixel dimensions
                                // give the aspect ratio, followed by the same width-or-height fit
                                // and centring.
                                double innerW = colW - 12;
                                double innerH = imgRow.Height - 12;
                                double imgR = (double)img.PixelWidth / img.PixelHeight;
                                double fitW, fitH;
                                if (innerW / imgR <= innerH) { fitW = innerW; fitH = innerW / imgR; }
                                else { fitH = innerH; fitW = innerH * imgR; }
                                double ix = cellX + (colW - fitW) / 2.0;
                                double iy = curY + (imgRow.Height - fitH) / 2.0;
                                gfx.DrawImage(img, ix, iy, fitW, fitH);
                            }
                            catch { }
                        }
                    }
                    curY += imgRow.Height + ImageGap;
                }
            }
        }

        /// <summary>
        /// Wraps text character by character, which suits text without spaces. Each line is drawn
        /// top-left aligned, from rect.Top downward, at a fixed line height.
        /// </summary>
        private static void DrawWrappedPdf(PdfSharpCore.Drawing.XGraphics gfx, string text,
            PdfSharpCore.Drawing.XFont font, PdfSharpCore.Drawing.XBrush brush, PdfSharpCore.Drawing.XRect rect)
        {
            // A single CJK character is measured once, and its height is used for every line.
            double lineH = gfx.MeasureString("国", font).Height;
            double y = rect.Top;
            // Windows line breaks are normalised first so each explicit break starts a new
            // paragraph; an empty paragraph still advances y by one line, giving a blank line.
            foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = "";
                foreach (char ch in para)
                {
                    // A line is flushed when appending the next character would exceed the width.
                    // The Length > 0 check means a character wider than the box is drawn on its
                    // own line instead of producing an empty line first.
                    if (line.Length > 0 && gfx.MeasureString(line + ch, font).Width > rect.Width)
                    {
                        gfx.DrawString(line, font, brush, new PdfSharpCore.Drawing.XRect(rect.Left, y, rect.Width, lineH),
                            PdfSharpCore.Drawing.XStringFormats.TopLeft);
                        y += lineH;
                        line = "";
                    }
                    line += ch;
                }
                // The rest of each paragraph is drawn after its loop, so every paragraph produces
                // at least one line, even one that fitted entirely.
                gfx.DrawString(line, font, brush, new PdfSharpCore.Drawing.XRect(rect.Left, y, rect.Width, lineH),
                    PdfSharpCore.Drawing.XStringFormats.TopLeft);
                y += lineH;
            }
        }

        // ══════════════════════════════════════════
        //  中文金额大写
        // ══════════════════════════════════════════
        private static string ToChineseAmount(string amount)
        {
            // Returns an empty string for blank or unparsable input, which ComputeLayout treats as
            // no conversion.
            if (string.IsNullOrWhiteSpace(amount)) return "";
            // Parsing uses the invariant culture with NumberStyles.Any, so thousands separators
            // such as "1,200.50" and a leading sign are accepted.
            if (!decimal.TryParse(amount.Trim(), NumberStyles.Any,
                                  System.Globalization.CultureInfo.InvariantCulture, out decimal x))
                return "";
            if (x == decimal.Zero) return "零元整";
            // Only the magnitude is converted; a negative sign is not written out.
            x = Math.Abs(x);
            string[] nums = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
            string[] units = { "", "拾", "佰", "仟" };
            string[] secUnits = { "", "万", "亿", "兆" };
            long intPart = (long)x;
            // The int casts drop digits past the fen. Example: 1203.57 gives jiao (0.57 × 10) = 5
            // and fen (57 % 10) = 7.
            int jiao = (int)((x - intPart) * 10), fen = (int)((x - intPart) * 100 % 10);
            var sb = new System.Text.StringBuilder();
            // With no integer part but a non-zero jiao or fen, the result starts with 零元.
            if (intPart == 0) { if (jiao > 0 || fen > 0) sb.Append("零元"); }
            if (intPart > 0)
            {
                string intStr = intPart.ToString();
                int secIdx = 0;
                bool zeroGap = false;
                // The integer digits are consumed from the right in four-digit sections. secIdx
                // picks the section suffix (none, 万, 亿, 兆), and each finished section is prepended
                // to sb.
                while (intStr.Length > 0)
                {
                    int take = Math.Min(4, intStr.Length);
                    string seg = intStr.Substring(intStr.Length - take);
                    intStr = intStr.Substring(0, intStr.Length - take);
                    int segVal = int.Parse(seg);
                    if (segVal > 0)
                    {
                        var segSb = new System.Text.StringBuilder();
                        for (int i = 0; i < take; i++)
                        {
                            int d = segVal % 10;
                            // Inside a section, digits are read from the ones place upward. A zero
                            // adds 零 only when a non-zero digit is already written to its right
                            // and no 零 is already at the front, so runs of zeros collapse and
                            // trailing zeros add nothing.
                            if (d == 0) { if (segSb.Length > 0 && segSb[0] != '零') segSb.Insert(0, '零'); }
                            else
                            {
                                // units[i] gives the place name within the section. Example: 1203
                                // builds 叁, then 零叁, then 贰佰零叁, then 壹仟贰佰零叁.
                                if (i > 0) segSb.Insert(0, units[i]);
                                segSb.Insert(0, nums[d]);
                            }
                            segVal /= 10;
                        }
                        // A leading 零 produced by the section's own high-order zeros is removed
                        // here; the gap between sections is handled by zeroGap instead.
                        if (segSb.Length > 0 && segSb[0] == '零') segSb.Remove(0, 1);
                        // zeroGap is set when the section to the right began with a zero or was
                        // all zeros, so a 零 goes between this section and the lower ones. Example:
                        // for 10005, the lower section 0005 gives 伍 and sets zeroGap, then 1 gives
                        // 壹万, and the result is 壹万零伍元整.
                        if (zeroGap && sb.Length > 0) sb.Insert(0, '零');
                        sb.Insert(0, segSb.ToString() + secUnits[secIdx]);
                        zeroGap = seg[0] == '0';
                    }
                    else if (sb.Length > 0) zeroGap = true;
                    // secIdx advances even for all-zero sections, so 100000000 still puts 亿 after
                    // its leading 壹.
                    secIdx++;
                }
                sb.Append("元");
            }
            // Without a fraction the result ends in 整. Otherwise jiao is written when non-zero,
            // and a zero jiao after an integer part inserts 零 before the fen, e.g. 12.05 →
            // 壹拾贰元零伍分.
            if (jiao == 0 && fen == 0) sb.Append("整");
            else { if (jiao > 0) sb.Append(nums[jiao]).Append("角"); else if (intPart > 0) sb.Append("零"); if (fen > 0) sb.Append(nums[fen]).Append("分"); }
            return sb.ToString();
        }
    }
}
