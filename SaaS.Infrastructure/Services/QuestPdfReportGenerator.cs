/*
 * Renders a balance sheet DTO into an A4 PDF and returns the file as a byte array. A single page
 * template is built through QuestPDF's fluent API: a header with the tenant name and report date,
 * a content column, and a page-number footer. The content column lists assets first, then
 * liabilities and equity. Each group shows one row per account line followed by a bold subtotal
 * row. Every amount and total is taken from the DTO as given; nothing is summed or checked against
 * the line items here.
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SaaS.Application.Interfaces;
using SaaS.Application.DTOs;

namespace SaaS.Infrastructure.Services
{
    public partial class QuestPdfReportGenerator : IPdfReportGenerator
    {
        /// <summary>
        /// The whole document is described inside the lambda, and GeneratePdf lays it out and
        /// serialises it in one call, so the returned bytes are a complete PDF.
        /// </summary>
        public byte[] GenerateBalanceSheetPdf(BalanceSheetReportDto report)
        {
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // QuestPDF measures the margin in points by default, so this leaves 30 points
                    // on all four sides.
                    page.Margin(30);
                    
                    // QuestPDF repeats the header on every page that the content spills onto, so
                    // the tenant name and date appear on each page.
                    page.Header().Column(col =>
                    {
                        col.Item().Text(report.TenantName).FontSize(16).Bold().FontColor(Colors.Blue.Medium);
                        col.Item().Text("BALANCE SHEET").FontSize(14).Bold();
                        // The custom format pins the date to year-month-day order whatever the
                        // current culture, while the amounts below still follow the culture.
                        col.Item().Text($"As of Date: {report.AsOfDate:yyyy-MM-dd}").FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    // Content is laid out as one vertical column that flows onto further pages
                    // when the account lists are long.
                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        col.Item().Text("Assets").FontSize(13).Bold().FontColor(Colors.Blue.Medium);
                        col.Item().PaddingLeft(5).Text("Current Assets").SemiBold();
                        // An empty list gives no account rows, so the section shows only its
                        // heading and its total row.
                        foreach (var item in report.CurrentAssets)
                        {
                            col.Item().Row(r =>
                            {
                                // The relative item takes whatever width the fixed 100-point
                                // amount column leaves, so all amounts line up on the right edge
                                // across every section.
                                r.RelativeItem().PaddingLeft(15).Text($"{item.AccountCode} - {item.AccountName}");
                                // "N2" uses group separators and two decimals, so 1234.5 prints as
                                // "1,234.50" under an en-US culture; negative amounts keep their
                                // minus sign.
                                r.ConstantItem(100).AlignRight().Text(item.Amount.ToString("N2"));
                            });
                        }
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().PaddingLeft(5).Text("Total Current Assets:").Bold();
                            // The subtotal is read from the DTO rather than added up from the rows
                            // above, so it can differ from the printed lines.
                            r.ConstantItem(100).AlignRight().Text(report.TotalCurrentAssets.ToString("N2")).Bold();
                        });

                        col.Item().PaddingTop(5).PaddingLeft(5).Text("Non-Current Assets").SemiBold();
                        foreach (var item in report.NonCurrentAssets)
                        {
                            col.Item().Row(r =>
                            {
                                r.RelativeItem().PaddingLeft(15).Text($"{item.AccountCode} - {item.AccountName}");
                                r.ConstantItem(100).AlignRight().Text(item.Amount.ToString("N2"));
                            });
                        }
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().PaddingLeft(5).Text("Total Non-Current Assets:").Bold();
                            r.ConstantItem(100).AlignRight().Text(report.TotalNonCurrentAssets.ToString("N2")).Bold();
                        });

                        // The top and bottom rules set the grand asset total apart from the
                        // subtotals above it.
                        col.Item().PaddingVertical(5).BorderTop(1).BorderBottom(1).Row(r =>
                        {
                            r.RelativeItem().Text("TOTAL ASSETS:").FontSize(11).Bold();
                            r.ConstantItem(100).AlignRight().Text(report.TotalAssets.ToString("N2")).FontSize(11).Bold();
                        });

                        col.Item().PaddingTop(10).Text("Liabilities & Equity").FontSize(13).Bold().FontColor(Colors.Blue.Medium);
                        col.Item().PaddingLeft(5).Text("Current Liabilities").SemiBold();
                        foreach (var item in report.CurrentLiabilities)
                        {
                            col.Item().Row(r =>
                            {
                                r.RelativeItem().PaddingLeft(15).Text($"{item.AccountCode} - {item.AccountName}");
                                r.ConstantItem(100).AlignRight().Text(item.Amount.ToString("N2"));
                            });
                        }
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().PaddingLeft(5).Text("Total Current Liabilities:").Bold();
                            r.ConstantItem(100).AlignRight().Text(report.TotalCurrentLiabilities.ToString("N2")).Bold();
                        });

                        col.Item().PaddingTop(5).PaddingLeft(5).Text("Equity").SemiBold();
                        foreach (var item in report.Equity)
                        {
                            col.Item().Row(r =>
                            {
                                r.RelativeItem().PaddingLeft(15).Text($"{item.AccountCode} - {item.AccountName}");
                                r.ConstantItem(100).AlignRight().Text(item.Amount.ToString("N2"));
                            });
                        }
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().PaddingLeft(5).Text("Total Equity:").Bold();
                            r.ConstantItem(100).AlignRight().Text(report.TotalEquity.ToString("N2")).Bold();
                        });

                        // The shaded, padded box gives the final total the same visual weight as
                        // the asset total so the two can be compared.
                        col.Item().PaddingTop(15).Background(Colors.Grey.Lighten3).Padding(8).Row(r =>
                        {
                            r.RelativeItem().Text("TOTAL LIABILITIES & EQUITY:").FontSize(12).Bold();
                            r.ConstantItem(100).AlignRight().Text(report.TotalLiabilitiesAndEquity.ToString("N2")).FontSize(12).Bold();
                        });
                    });

                    // TotalPages is filled in only after layout, when the page count is known, so
                    // "Page 1 of 3" stays correct however far the content flows.
                    page.Footer().AlignRight().Text(x =>
                    {
                        x.Span("Page ");
                        x.CurrentPageNumber();
                        x.Span(" of ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf();
        }
    }
}
