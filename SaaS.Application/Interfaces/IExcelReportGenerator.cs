/*
 * Declares exporters that turn each finished report DTO, or a list of aging buckets with a title,
 * into the bytes of an Excel file.
 */
using SaaS.Application.DTOs;

namespace SaaS.Application.Interfaces
{
    public interface IExcelReportGenerator
    {
        byte[] GenerateTrialBalanceExcel(TrialBalanceReportDto report);
        byte[] GenerateGeneralLedgerExcel(GeneralLedgerReportDto report);
        byte[] GenerateProfitAndLossExcel(ProfitAndLossReportDto report);
        byte[] GenerateBalanceSheetExcel(BalanceSheetReportDto report);
        byte[] GenerateAgingExcel(List<AgingBucketDto> agingReport, string title);
    }
}
