/*
 * View model for a per-order billing workflow. It lists sales orders, loads the workflow documents
 * of the selected order, and turns form fields into design-fee, prepayment, partial-invoice,
 * final-invoice and payment calls on DocumentWorkflowService. Choosing an order reloads its
 * documents and raises change notices for the derived totals. Each action runs through Execute,
 * then reloads the documents with the new or touched document selected and sets StatusText. The
 * constructor ensures the schema before the first Load, and a language change resets the default
 * texts and reloads the documents.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public sealed class DocumentWorkflowViewModel : ViewModelBase
{
    private SalesOrder? selectedOrder;
    private WorkflowDocument? selectedDocument;
    private string designTitle = "";
    private string designDescription = "";
    private decimal designNetAmount;
    /// <summary>
    /// Starts at 3, but the constructor replaces it with the configured default.
    /// </summary>
    private int includedCorrections = 3;
    private bool additionalChangesChargeable = true;

    private decimal prepaymentNetAmount;
    private string prepaymentDescription = "";

    private decimal partialNetAmount;
    /// <summary>
    /// The setter is not run for this initial value, so PartialNetAmount stays 0 until the percent
    /// is changed.
    /// </summary>
    private decimal partialPercent = 30;
    private string partialDescription = "";

    private decimal paymentAmount;
    /// <summary>
    /// Holds a text date in ISO form, taken from today when the view model is built.
    /// </summary>
    private string paymentDate = DateTime.Today.ToString("yyyy-MM-dd");
    private string paymentReference = "";
    private string statusText = "";

    public ObservableCollection<SalesOrder> Orders { get; } = new();
    public ObservableCollection<WorkflowDocument> Documents { get; } = new();

    public SalesOrder? SelectedOrder
    {
        get => selectedOrder;
        set
        {
            // When SetProperty reports no change, the reload and notices are skipped, so picking
            // the same order again does nothing.
            if (!SetProperty(ref selectedOrder, value))
                return;

            LoadDocuments();
            OnPropertyChanged(nameof(HasSelectedOrder));
            OnPropertyChanged(nameof(NoOrderHintVisibility));
            OnPropertyChanged(nameof(OrderGrossAmount));
            OnPropertyChanged(nameof(PaidCredits));
            OnPropertyChanged(nameof(RemainingAmount));
        }
    }

    public WorkflowDocument? SelectedDocument
    {
        get => selectedDocument;
        set
        {
            if (!SetProperty(ref selectedDocument, value))
                return;

            // Picking a document fills the payment field with its open amount. Clearing the
            // selection gives 0.
            PaymentAmount = value?.OpenAmount ?? 0m;
            OnPropertyChanged(nameof(HasPayableDocument));
        }
    }

    public string DesignTitle
    {
        get => designTitle;
        set => SetProperty(ref designTitle, value);
    }

    public string DesignDescription
    {
        get => designDescription;
        set => SetProperty(ref designDescription, value);
    }

    public decimal DesignNetAmount
    {
        get => designNetAmount;
        // Negative input is stored as zero, e.g. -50 becomes 0. The other amount setters follow
        // the same rule.
        set => SetProperty(ref designNetAmount, Math.Max(0m, value));
    }

    public int IncludedCorrections
    {
        get => includedCorrections;
        set => SetProperty(ref includedCorrections, Math.Max(0, value));
    }

    public bool AdditionalChangesChargeable
    {
        get => additionalChangesChargeable;
        set => SetProperty(ref additionalChangesChargeable, value);
    }

    public decimal PrepaymentNetAmount
    {
        get => prepaymentNetAmount;
        set => SetProperty(ref prepaymentNetAmount, Math.Max(0m, value));
    }

    public string PrepaymentDescription
    {
        get => prepaymentDescription;
        set => SetProperty(ref prepaymentDescription, value);
    }

    public decimal PartialNetAmount
    {
        get => partialNetAmount;
        set => SetProperty(ref partialNetAmount, Math.Max(0m, value));
    }

    public decimal PartialPercent
    {
        get => partialPercent;
        set
        {
            // Values are clamped to 0–100, e.g. 150 becomes 100.
            if (!SetProperty(ref partialPercent, Math.Clamp(value, 0m, 100m)))
                return;

            // Recomputes the partial net amount from the order net. For example, 1234.56 at 30% is
            // 370.368, which rounds to 370.37.
            if (SelectedOrder != null)
                PartialNetAmount = Math.Round(SelectedOrder.NetAmount * partialPercent / 100m, 2);
        }
    }

    public string PartialDescription
    {
        get => partialDescription;
        set => SetProperty(ref partialDescription, value);
    }

    public decimal PaymentAmount
    {
        get => paymentAmount;
        set => SetProperty(ref paymentAmount, Math.Max(0m, value));
    }

    public string PaymentDate
    {
        get => paymentDate;
        set => SetProperty(ref paymentDate, value);
    }

    public string PaymentReference
    {
        get => paymentReference;
        set => SetProperty(ref paymentReference, value);
    }

    public string StatusText
    {
        get => statusText;
        // Only this class writes the status; the view just shows it.
        private set => SetProperty(ref statusText, value);
    }

    public bool HasSelectedOrder => SelectedOrder != null;
    public Visibility NoOrderHintVisibility => HasSelectedOrder ? Visibility.Collapsed : Visibility.Visible;
    public bool HasPayableDocument => SelectedDocument?.CanRecordPayment == true;
    public decimal OrderGrossAmount => SelectedOrder?.GrossAmount ?? 0m;
    /// <summary>
    /// Sums the gross amounts of paid documents that are not applied yet and are not the final
    /// invoice. It is computed on each read, so LoadDocuments must raise its change notice after
    /// refilling Documents.
    /// </summary>
    public decimal PaidCredits => Documents.Where(x => x.IsPaid && !x.IsApplied && x.DocumentType != WorkflowDocumentTypeCodes.FinalInvoice).Sum(x => x.GrossAmount);
    /// <summary>
    /// Uses the open amount of the first final invoice that is not cancelled. Without one, the
    /// result is order gross minus paid credits, floored at zero: gross 1000 with credits 1200
    /// gives 0.
    /// </summary>
    public decimal RemainingAmount => Documents.FirstOrDefault(x => x.DocumentType == WorkflowDocumentTypeCodes.FinalInvoice && x.Status != WorkflowDocumentStatusCodes.Cancelled)?.OpenAmount
        ?? Math.Max(0m, OrderGrossAmount - PaidCredits);

    public ICommand RefreshCommand { get; }
    public ICommand CreateDesignFeeCommand { get; }
    public ICommand CreatePrepaymentCommand { get; }
    public ICommand CreatePartialInvoiceCommand { get; }
    public ICommand RecordPaymentCommand { get; }
    public ICommand CreateFinalInvoiceCommand { get; }
    public ICommand OpenPdfCommand { get; }

    public DocumentWorkflowViewModel()
    {
        var appSettings = SettingsService.Load();
        DesignTitle = L("WorkflowDefaultDesignTitle");
        StatusText = L("WorkflowReady");
        IncludedCorrections = appSettings.DefaultIncludedCorrections;
        DesignDescription = appSettings.DefaultDesignOrderText;
        PrepaymentDescription = appSettings.DefaultPrepaymentText;
        PartialDescription = appSettings.DefaultPartialInvoiceText;
        // Runs before Load below, so the first document query finds the schema in place.
        DocumentWorkflowService.EnsureSchema();
        LanguageManager.LanguageChanged += OnLanguageChanged;

        RefreshCommand = new RelayCommand(_ => Load());
        CreateDesignFeeCommand = new RelayCommand(_ => CreateDesignFee());
        CreatePrepaymentCommand = new RelayCommand(_ => CreatePrepayment());
        CreatePartialInvoiceCommand = new RelayCommand(_ => CreatePartialInvoice());
        RecordPaymentCommand = new RelayCommand(_ => RecordPayment());
        CreateFinalInvoiceCommand = new RelayCommand(_ => CreateFinalInvoice());
        OpenPdfCommand = new RelayCommand(_ => OpenPdf());
        Load();
    }

    public void Load()
    {
        // 0 stands for no current order.
        int selectedId = SelectedOrder?.Id ?? 0;
        // The selected document and the payment typed for it are kept across the refresh too.
        int documentId = SelectedDocument?.Id ?? 0;
        // Saved because reselecting the document sets PaymentAmount to its open amount, which
        // would discard what the user typed.
        var previousPaymentAmount = PaymentAmount;
        Orders.Clear();
        foreach (var order in SalesOrderService.GetOrders(""))
            Orders.Add(order);
        // Reselects the same order by id, or falls back to the first order. The setter reloads
        // documents only when the selection actually changes.
        SelectedOrder = Orders.FirstOrDefault(x => x.Id == selectedId) ?? Orders.FirstOrDefault();
        if (SelectedOrder == null)
            StatusText = L("WorkflowNoOrderHint");
        // Reloads documents in any case, this time with the earlier document preferred. The
        // setter's reload has no preferred id, and an unchanged order causes no reload at all.
        LoadDocuments(documentId);
        // The typed payment is restored only when the same document came back.
        if (documentId > 0 && SelectedDocument?.Id == documentId)
            PaymentAmount = previousPaymentAmount;
    }

    private void LoadDocuments(int preferredDocumentId = 0)
    {
        Documents.Clear();
        if (SelectedOrder != null)
            foreach (var document in DocumentWorkflowService.GetDocuments(SelectedOrder.Id))
                Documents.Add(document);

        // Falls back to the first document when no id matches, or to null when the list is empty.
        // This setter also resets PaymentAmount.
        SelectedDocument = Documents.FirstOrDefault(x => x.Id == preferredDocumentId)
                           ?? Documents.FirstOrDefault();
        // The totals read from Documents, so their bindings must be told to re-evaluate.
        OnPropertyChanged(nameof(PaidCredits));
        OnPropertyChanged(nameof(RemainingAmount));
    }

    private void CreateDesignFee()
    {
        Execute(() =>
        {
            // Throws when no order is selected, so SelectedOrder is non-null in the call below.
            RequireOrder();
            var document = DocumentWorkflowService.CreateDesignFee(
                SelectedOrder!.Id,
                DesignTitle,
                DesignDescription,
                DesignNetAmount,
                SelectedOrder!.VatRate,
                IncludedCorrections,
                AdditionalChangesChargeable);
            // Selects the new document, which also fills the payment field with its open amount.
            LoadDocuments(document.Id);
            StatusText = L("WorkflowMsgDesignCreated");
        });
    }

    private void CreatePrepayment()
    {
        Execute(() =>
        {
            RequireOrder();
            var document = DocumentWorkflowService.CreatePrepaymentRequest(
                SelectedOrder!.Id, PrepaymentDescription, PrepaymentNetAmount, SelectedOrder!.VatRate, null);
            LoadDocuments(document.Id);
            StatusText = L("WorkflowMsgPrepaymentCreated");
        });
    }

    private void CreatePartialInvoice()
    {
        Execute(() =>
        {
            RequireOrder();
            var document = DocumentWorkflowService.CreatePartialInvoice(
                SelectedOrder!.Id, PartialDescription, PartialNetAmount, SelectedOrder!.VatRate, null);
            LoadDocuments(document.Id);
            StatusText = L("WorkflowMsgPartialCreated");
        });
    }

    private void RecordPayment()
    {
        Execute(() =>
        {
            if (SelectedDocument == null)
                throw new InvalidOperationException(L("WorkflowErrorSelectDocument"));
            // Captured before the reload, because LoadDocuments replaces SelectedDocument.
            int documentId = SelectedDocument.Id;
            DocumentWorkflowService.AddPayment(documentId, PaymentAmount, PaymentDate, L("WorkflowPaymentMethodTransfer"), PaymentReference);
            LoadDocuments(documentId);
            // Reads IsPaid from the freshly loaded document, so the message matches the state
            // after the payment.
            StatusText = SelectedDocument?.IsPaid == true ? L("WorkflowMsgPaymentComplete") : L("WorkflowMsgPaymentPartial");
        });
    }

    private void CreateFinalInvoice()
    {
        Execute(() =>
        {
            RequireOrder();
            var document = DocumentWorkflowService.CreateFinalInvoice(SelectedOrder!.Id);
            LoadDocuments(document.Id);
            StatusText = L("WorkflowMsgFinalCreated");
        });
    }

    private void OpenPdf()
    {
        Execute(() =>
        {
            if (SelectedDocument == null)
                throw new InvalidOperationException(L("WorkflowErrorSelectDocument"));

            // Documents linked to an invoice (InvoiceId > 0) are exported as that invoice; if the
            // invoice is not found, the select-document error is raised. Other documents go
            // through the workflow-document export with the current order.
            string path = SelectedDocument.InvoiceId > 0
                ? PdfService.ExportInvoice(InvoiceComplianceService.GetInvoice(SelectedDocument.InvoiceId) ?? throw new InvalidOperationException(L("WorkflowErrorSelectDocument")), null)
                : PdfService.ExportWorkflowDocument(SelectedDocument, SelectedOrder, null);
            DocumentPreviewService.Show(path, false);
            StatusText = L("WorkflowMsgPdfOpened");
        });
    }

    private void RequireOrder()
    {
        if (SelectedOrder == null)
            throw new InvalidOperationException(L("WorkflowErrorSelectOrder"));
    }

    /// <summary>
    /// Catches only InvalidOperationException and turns it into status text. Other exception types
    /// pass on to the caller.
    /// </summary>
    private void Execute(Action action)
    {
        try
        {
            action();
        }
        catch (InvalidOperationException ex)
        {
            // Known service codes map to localized messages. Any other message is shown as it is,
            // such as the already localized texts thrown by RequireOrder.
            StatusText = ex.Message switch
            {
                "WORKFLOW_INVALID_DESIGN_FEE" => L("WorkflowErrorInvalidDesign"),
                "WORKFLOW_INVALID_AMOUNT" => L("WorkflowErrorInvalidAmount"),
                "WORKFLOW_INVALID_PAYMENT" => L("WorkflowErrorInvalidPayment"),
                "WORKFLOW_PARTIAL_EXCEEDS_ORDER" => L("WorkflowErrorPartialExceeds"),
                "WORKFLOW_FINAL_ALREADY_EXISTS" => L("WorkflowErrorFinalExists"),
                "WORKFLOW_CREDITS_EXCEED_ORDER" => L("WorkflowErrorCreditsExceed"),
                _ => ex.Message
            };
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The settings are reread so the default texts match the new language. Any text the user
        // edited in these fields is overwritten.
        var appSettings = SettingsService.Load();
        DesignTitle = L("WorkflowDefaultDesignTitle");
        DesignDescription = appSettings.DefaultDesignOrderText;
        PrepaymentDescription = appSettings.DefaultPrepaymentText;
        PartialDescription = appSettings.DefaultPartialInvoiceText;
        // Raised explicitly so bindings refresh even when SetProperty saw an unchanged value.
        OnPropertyChanged(nameof(DesignTitle));
        OnPropertyChanged(nameof(DesignDescription));
        OnPropertyChanged(nameof(PrepaymentDescription));
        OnPropertyChanged(nameof(PartialDescription));
        StatusText = L("WorkflowReady");
        OnPropertyChanged(nameof(Documents));
        // Reloads with the current document kept. This also resets the payment field to that
        // document's open amount.
        LoadDocuments(SelectedDocument?.Id ?? 0);
    }

    /// <summary>
    /// Shorthand for a localized string lookup by key.
    /// </summary>
    private static string L(string key) => LanguageManager.GetString(key);
}
