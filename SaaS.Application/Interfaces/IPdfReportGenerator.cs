/*
 * Turns already-loaded DTOs into PDF documents returned as raw byte arrays. It covers single
 * documents (voucher, sales invoice, purchase bill), batch registers over lists, master-list
 * reports and the four financial statements. No method here takes an id or does a lookup, so
 * callers fetch the data through the service interfaces and pass the result in.
 */
using System;
using System.Collections.Generic;
using SaaS.Application.DTOs;

namespace SaaS.Application.Interfaces
{
    public interface IPdfReportGenerator
    {
        // Single Document Tax Invoices & Bills
        byte[] GenerateVoucherPdf(VoucherDto voucher, string companyName, string logoUrl = "");
        /// <summary>
        /// Like the voucher method above, logoUrl defaults to an empty string, so a caller can
        /// leave the logo out.
        /// </summary>
        byte[] GenerateInvoicePdf(SalesInvoiceDto invoice, string companyName, string logoUrl = "");
        byte[] GeneratePurchaseBillPdf(PurchaseBillDto bill, string companyName, string logoUrl = "");

        // Batch Registers
        byte[] GenerateSalesRegisterPdf(List<SalesInvoiceDto> invoices, string companyName);
        byte[] GeneratePurchaseRegisterPdf(List<PurchaseBillDto> bills, string companyName);
        byte[] GenerateVouchersRegisterPdf(List<VoucherDto> vouchers, string companyName);

        // Master List & Analytics Reports
        byte[] GenerateInventoryStockPdf(List<ProductDto> products, string companyName);
        byte[] GenerateCustomersReportPdf(List<CustomerDto> customers, string companyName);
        byte[] GenerateVendorsReportPdf(List<VendorDto> vendors, string companyName);
        byte[] GenerateBankingReportPdf(List<BankCashAccountDto> accounts, string companyName);
        byte[] GenerateChartOfAccountsPdf(List<AccountDto> accounts, string companyName);
        byte[] GenerateGeneralLedgerPdf(GeneralLedgerReportDto report, string companyName);
        /// <summary>
        /// Unlike the list reports, the trial balance, profit and loss and balance sheet methods
        /// take no companyName argument; only the report DTO is passed in.
        /// </summary>
        byte[] GenerateTrialBalancePdf(TrialBalanceReportDto report);
        byte[] GenerateProfitAndLossPdf(ProfitAndLossReportDto report);
        byte[] GenerateBalanceSheetPdf(BalanceSheetReportDto report);
    }
}
