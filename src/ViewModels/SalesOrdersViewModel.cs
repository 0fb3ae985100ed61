/*
 * A view model for a sales order screen. It loads orders from SalesOrderService with a search
 * filter and stamps each one with the latest order-confirmation e-mail time. Setting SelectedOrder
 * copies that order's status, due date, notes, document texts and items into editable properties,
 * and SaveWorkflow writes them back, then reloads while keeping the selection by id. The commands
 * also open a PDF preview, compose and send the order confirmation by e-mail, and create billing
 * documents from the order, reporting outcomes through StatusText. Status labels come from
 * LanguageManager and are rebuilt whenever the language changes.
 */
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;
using ZalriTia.Views;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZalriTia.ViewModels;

/// <summary>
/// Pairs a status code as stored on orders with a localized label. Instances are immutable, so a
/// language change replaces the whole option list instead of editing labels.
/// </summary>
public sealed class SalesOrderStatusOption
{
    public SalesOrderStatusOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public class SalesOrdersViewModel : ViewModelBase
{
    private SalesOrder? selectedOrder;
    private SalesOrderItem? selectedItem;
    private SalesOrderStatusOption? selectedStatus;
    private string dueDate = "";
    private string notes = "";
    private string searchText = "";
    private string statusText = "";
    private string introductionText = "";
    private string closingText = "";
    private bool hideItemsTable;

    public ObservableCollection<SalesOrder> Orders { get; } = new();
    public ObservableCollection<SalesOrderItem> CurrentItems { get; } = new();

    /// <summary>
    /// Replaced as a whole by RebuildStatusOptions. Because the setter is private, that method
    /// raises the change notification itself.
    /// </summary>
    public IReadOnlyList<SalesOrderStatusOption> StatusOptions { get; private set; } = new List<SalesOrderStatusOption>();

    public SalesOrder? SelectedOrder
    {
        get => selectedOrder;
        set
        {
            // SetProperty returns false when the value is unchanged, so assigning the order that
            // is already selected does not reload the editable fields.
            if (!SetProperty(ref selectedOrder, value)) return;
            // The fields are filled before the dependent properties are announced, so bindings
            // that react to those notifications see the new order's values.
            LoadSelected(value);
            OnPropertyChanged(nameof(HasSelectedOrder));
            OnPropertyChanged(nameof(StatusDisplay));
            OnPropertyChanged(nameof(CanCreateInvoice));
            OnPropertyChanged(nameof(HasLinkedInvoice));
            OnPropertyChanged(nameof(ShowPersistentDocumentActions));
        }
    }

    public SalesOrderStatusOption? SelectedStatus
    {
        get => selectedStatus;
        set { if (SetProperty(ref selectedStatus, value)) OnPropertyChanged(nameof(StatusDisplay)); }
    }

    public SalesOrderItem? SelectedItem { get => selectedItem; set => SetProperty(ref selectedItem, value); }
    public string DueDate { get => dueDate; set => SetProperty(ref dueDate, value); }
    public string Notes { get => notes; set => SetProperty(ref notes, value); }
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public string IntroductionText { get => introductionText; set => SetProperty(ref introductionText, value); }
    public string ClosingText { get => closingText; set => SetProperty(ref closingText, value); }
    public bool HideItemsTable { get => hideItemsTable; set => SetProperty(ref hideItemsTable, value); }
    public bool HasSelectedOrder => SelectedOrder != null;
    public bool ShowPersistentDocumentActions => HasSelectedOrder;
    public bool HasLinkedInvoice => SelectedOrder?.HasInvoice==true;
    /// <summary>
    /// True only for a selected order that has no invoice yet and whose status, after Normalize, is
    /// not the Cancelled code.
    /// </summary>
    public bool CanCreateInvoice => SelectedOrder != null && !SelectedOrder.HasInvoice && SalesOrderStatusCodes.Normalize(SelectedOrder.Status) != SalesOrderStatusCodes.Cancelled;
    public string StatusDisplay => SelectedStatus?.DisplayName ?? "";

    public ICommand SaveWorkflowCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand SendEmailCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand CreateInvoiceCommand { get; }

    public SalesOrdersViewModel()
    {
        // This must run before anything selects an order, because LoadSelected falls back to
        // StatusOptions[0] and would fail on an empty list.
        RebuildStatusOptions();
        SaveWorkflowCommand = new RelayCommand(_ => SaveWorkflow());
        ExportPdfCommand = new RelayCommand(_ => ExportPdf());
        // The returned task is discarded; failures inside the send path are turned into StatusText
        // by SendEmailAsync's own catch block.
        SendEmailCommand = new RelayCommand(_ => { _ = SendEmailAsync(); });
        SearchCommand = new RelayCommand(_ => Load(SearchText));
        ResetSearchCommand = new RelayCommand(_ => { SearchText=""; Load(""); });
        RefreshCommand = new RelayCommand(_ => Load(SearchText));
        CreateInvoiceCommand = new RelayCommand(_ => CreateInvoice());
        LanguageManager.LanguageChanged += OnLanguageChanged;
        Load();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The code is kept because the rebuild discards the old option objects. For example, if
        // Completed was selected, the new Completed option with the new label is selected
        // afterwards. With nothing selected, Confirmed is chosen, so SelectedStatus is no longer
        // null after a language change.
        var selectedCode = SelectedStatus?.Code ?? SalesOrderStatusCodes.Confirmed;
        RebuildStatusOptions();
        SelectedStatus = StatusOptions.FirstOrDefault(x => x.Code == selectedCode) ?? StatusOptions[0];

        // Refreshing the default view makes the order list re-render its rows under the new
        // language.
        System.Windows.Data.CollectionViewSource.GetDefaultView(Orders)?.Refresh();
        OnPropertyChanged(nameof(StatusDisplay));

        if (SelectedOrder != null)
        {
            StatusText = LanguageManager.Format("SalesOrdersStatusSelected", SelectedOrder.OrderNumber);
        }
    }

    private void RebuildStatusOptions()
    {
        StatusOptions = new List<SalesOrderStatusOption>
        {
            new(SalesOrderStatusCodes.Confirmed, LanguageManager.GetString("SalesOrdersStatusConfirmed")),
            new(SalesOrderStatusCodes.InProduction, LanguageManager.GetString("SalesOrdersStatusInProduction")),
            new(SalesOrderStatusCodes.ReadyForInstallation, LanguageManager.GetString("SalesOrdersStatusReadyForInstallation")),
            new(SalesOrderStatusCodes.Completed, LanguageManager.GetString("SalesOrdersStatusCompleted")),
            new(SalesOrderStatusCodes.Cancelled, LanguageManager.GetString("SalesOrdersStatusCancelled"))
        };
        OnPropertyChanged(nameof(StatusOptions));
    }

    public void Load(string search="", bool preserveSelection=false)
    {
        // The id must be read before Orders.Clear, since the old instance disappears from the
        // list. With preserveSelection false the selection is always cleared.
        var selectedId = preserveSelection? SelectedOrder?.Id : null;
        Orders.Clear();
        foreach(var order in SalesOrderService.GetOrders(search))
        {
            // Uses the same "OrderConfirmation" key that SendEmailAsync records under, so a sent
            // confirmation shows up here after the next load.
            order.EmailSentAt = DocumentEmailHistoryService.LatestSentAt("OrderConfirmation", order.Id);
            Orders.Add(order);
        }
        // A null selection goes through the SelectedOrder setter, so LoadSelected(null) blanks the
        // editable fields when an order was selected before.
        SelectedOrder = selectedId == null? null : Orders.FirstOrDefault(x=>x.Id==selectedId.Value);
        // When a selection was restored, the existing StatusText is left as it is.
        if(Orders.Count==0) StatusText=LanguageManager.GetString("SalesOrdersStatusNoOrders");
        else if(SelectedOrder==null) StatusText=LanguageManager.GetString("SalesOrdersStatusChooseFromList");
    }

    private void LoadSelected(SalesOrder? order)
    {
        // Clearing first means both the null path and the order path start from an empty item list
        // with no selected item.
        CurrentItems.Clear();
        SelectedItem = null;
        if(order==null)
        {
            SelectedStatus = null;
            DueDate="";
            Notes="";
            IntroductionText="";
            ClosingText="";
            HideItemsTable=false;
            return;
        }

        foreach(var item in order.Items) CurrentItems.Add(item);
        SelectedItem = CurrentItems.FirstOrDefault();
        // A status that matches none of the five codes after Normalize falls back to the first
        // option, which is Confirmed.
        SelectedStatus = StatusOptions.FirstOrDefault(x => x.Code == SalesOrderStatusCodes.Normalize(order.Status))
                         ?? StatusOptions[0];
        DueDate = order.DueDate;
        Notes = order.Notes;
        IntroductionText = order.IntroductionText;
        ClosingText = order.ClosingText;
        HideItemsTable = order.HideItemsTable;
        StatusText=LanguageManager.Format("SalesOrdersStatusSelected", order.OrderNumber);
    }

    private void SaveWorkflow()
    {
        if(SelectedOrder==null)
        {
            StatusText=LanguageManager.GetString("SalesOrdersErrorSelectOrder");
            return;
        }

        // With no status chosen, the order is saved as Confirmed.
        SalesOrderService.UpdateWorkflow(SelectedOrder.Id, SelectedStatus?.Code??SalesOrderStatusCodes.Confirmed,DueDate,Notes);
        // CurrentItems is passed along, so item edits made in the grid are saved together with the
        // document texts and the flag.
        SalesOrderService.UpdateDocumentText(
            SelectedOrder.Id,
            IntroductionText,
            ClosingText,
            HideItemsTable,
            CurrentItems);
        var id=SelectedOrder.Id;
        // The reload picks up the values just persisted and tries to reselect the same order by
        // id.
        Load(SearchText,true);
        SelectedOrder=Orders.FirstOrDefault(x=>x.Id==id);
        // Set last so it overrides the "selected" text that LoadSelected may have written during
        // the reload.
        StatusText=LanguageManager.GetString("SalesOrdersStatusWorkflowSaved");
    }

    private void ExportPdf()
    {
        if(SelectedOrder==null)
        {
            StatusText=LanguageManager.GetString("SalesOrdersErrorSelectOrder");
            return;
        }
        DocumentPreviewService.Show(PdfService.ExportSalesOrder(SelectedOrder),false);
        StatusText=LanguageManager.GetString("SalesOrdersStatusPdfOpened");
    }

    private async Task SendEmailAsync()
    {
        if(SelectedOrder == null)
        {
            StatusText = LanguageManager.GetString("SalesOrdersErrorSelectOrder");
            return;
        }

        // The order is taken once, so the history is recorded for it even if the selection
        // changes while the e-mail is sent.
        var order = SelectedOrder;

        try
        {
            var settings = SettingsService.Load();
            // The recipient is the first customer whose company name equals the order's customer
            // name, ignoring case and surrounding whitespace. If there is none, an exception is
            // thrown carrying a code string as its message.
            var customer = CustomerRepository.GetCustomers("")
                .FirstOrDefault(item => string.Equals(
                    item.CompanyName.Trim(),
                    order.CustomerName.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("EMAIL_CUSTOMER_NOT_FOUND");
            if(string.IsNullOrWhiteSpace(customer.Email))
            {
                // These code strings are not translated. The catch block puts them into StatusText
                // as the failure reason.
                throw new InvalidOperationException("EMAIL_RECIPIENT_MISSING");
            }

            var attachment = EmailAttachmentService.Prepare(
                PdfService.ExportSalesOrder(order),
                "Auftragsbestaetigung",
                order.OrderNumber);
            var draft = DocumentEmailTemplateService.CreateDraft(
                settings,
                DocumentEmailType.OrderConfirmation,
                order.OrderNumber,
                customer,
                new[] { attachment });
            var composeWindow = new EmailComposeWindow(draft)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            // Closing the dialog without confirming returns early, so nothing is sent, recorded or
            // reloaded.
            if(composeWindow.ShowDialog() != true)
            {
                return;
            }
            // The message is built from the draft's fields only after the dialog has closed.
            var message = EmailDeliveryService.CreateMessage(
                settings,
                draft.Recipient,
                draft.Subject,
                draft.Body,
                draft.Attachments,
                draft.Cc,
                draft.Bcc);
            // The SMTP password is kept in protected form in the settings and is unprotected only
            // to pass to this send.
            var result = await EmailDeliveryService.SendAsync(
                settings,
                SecretProtectionService.Unprotect(settings.SmtpPasswordProtected),
                message);
            // The history entry stores the delivery result and subject under the order and
            // customer ids.
            DocumentEmailHistoryService.Record(
                "OrderConfirmation",
                order.Id, customer.Id, order.OrderNumber,
                result, draft.Subject);
            // The reload keeps the selection and refreshes EmailSentAt on the listed orders.
            Load(SearchText, true);
            StatusText = LanguageManager.Format("DocumentEmailSent", draft.Recipient);
        }
        catch(Exception exception)
        {
            StatusText = LanguageManager.Format("DocumentEmailFailed", exception.Message);
        }
    }

    private void CreateInvoice()
    {
        if(SelectedOrder==null)
        {
            StatusText=LanguageManager.GetString("SalesOrdersErrorSelectOrder");
            return;
        }

        try
        {
            var choice = new BillingDocumentChoiceWindow(SelectedOrder)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            // Cancelling the choice dialog leaves the order and StatusText unchanged.
            if(choice.ShowDialog() != true) return;
            string invoiceNumber;
            string messageKey;
            // "Prepayment" and "Partial" create workflow documents for the net amount entered in
            // the dialog, at the order's VAT rate. Any other type code creates a full invoice
            // draft from the order.
            switch(choice.SelectedTypeCode)
            {
                case "Prepayment":
                    invoiceNumber = DocumentWorkflowService.CreatePrepaymentRequest(
                        SelectedOrder.Id, choice.Description, choice.NetAmount,
                        SelectedOrder.VatRate).DocumentNumber;
                    messageKey = "SalesOrdersStatusPrepaymentCreated";
                    break;
                case "Partial":
                    invoiceNumber = DocumentWorkflowService.CreatePartialInvoice(
                        SelectedOrder.Id, choice.Description, choice.NetAmount,
                        SelectedOrder.VatRate).DocumentNumber;
                    messageKey = "SalesOrdersStatusPartialCreated";
                    break;
                default:
                    invoiceNumber = InvoiceComplianceService.CreateDraftFromSalesOrder(
                        SelectedOrder.Id).InvoiceNumber;
                    messageKey = "SalesOrdersStatusInvoiceCreated";
                    break;
            }
            var id = SelectedOrder.Id;
            // The reload restores the selection by id after a document has been created for the
            // order.
            Load(SearchText, true);
            SelectedOrder = Orders.FirstOrDefault(x=>x.Id==id);
            StatusText = LanguageManager.Format(messageKey, invoiceNumber);
        }
        catch(InvalidOperationException ex)
        {
            // The service error codes listed here map to localized messages, and any other
            // InvalidOperationException gets the generic failure text. Other exception types are
            // not caught here.
            StatusText = ex.Message switch
            {
                "SALES_ORDER_INVOICE_ALREADY_EXISTS"    => LanguageManager.GetString("SalesOrdersErrorInvoiceAlreadyExists"),
                "SALES_ORDER_NOT_READY_FOR_INVOICE"     => LanguageManager.GetString("SalesOrdersErrorNotReadyForInvoice"),
                "WORKFLOW_PARTIAL_EXCEEDS_ORDER"         => LanguageManager.GetString("WorkflowErrorPartialExceeds"),
                "WORKFLOW_INVALID_AMOUNT" => LanguageManager.GetString("BillingChoiceInvalidAmount"),
                _                                        => LanguageManager.GetString("SalesOrdersErrorInvoiceCreationFailed")
            };
        }
    }
}
