/*
 * Gathers every customer, project, offer, invoice, CRM activity, schedule item, material and
 * material calculation, and turns them into counts, money totals, four short lists and localized
 * text lines for a dashboard. Refresh loads all the data, sets the counts and totals, fills the
 * lists and reads the license. It then builds the texts, and those texts read the counts just set.
 * A language change rebuilds only the texts from the last counts. Dates are stored as strings and
 * are parsed with German-style formats. An unreadable date never counts as today or overdue, and
 * it sorts last.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Services;

namespace ZalriTia.ViewModels
{
    /// <summary>
    /// The public properties have private setters that go through SetProperty. Only Refresh and
    /// RefreshLocalizedTexts change them.
    /// </summary>
    public class DashboardViewModel : ViewModelBase
    {
        private int customerCount;
        private int offerCount;
        private int projectCount;
        private int activeProjectCount;
        private int invoiceCount;
        private int openInvoiceCount;
        private int openCrmCount;
        private int appointmentCount;
        private int todayAppointmentCount;
        private int overdueCrmCount;
        private int materialWarningCount;
        private decimal offerTotal;
        private decimal invoiceTotal;
        private decimal openInvoiceTotal;
        private decimal materialCostTotal;
        private decimal profitTotal;
        private string licenseStatus = string.Empty;
        private string licensePlan = string.Empty;
        private string currentDateText = string.Empty;
        private string greetingText = string.Empty;
        private string dailySummaryText = string.Empty;
        private string nextStep = string.Empty;
        private string statusText = string.Empty;

        /// <summary>
        /// No field backs this value. OnLanguageChanged therefore raises its change notification by
        /// hand.
        /// </summary>
        public string VersionText => VersionService.DisplayVersion;

        public int CustomerCount
        {
            get => customerCount;
            private set => SetProperty(ref customerCount, value);
        }

        public int OfferCount
        {
            get => offerCount;
            private set => SetProperty(ref offerCount, value);
        }

        public int ProjectCount
        {
            get => projectCount;
            private set => SetProperty(ref projectCount, value);
        }

        public int ActiveProjectCount
        {
            get => activeProjectCount;
            private set => SetProperty(ref activeProjectCount, value);
        }

        public int InvoiceCount
        {
            get => invoiceCount;
            private set => SetProperty(ref invoiceCount, value);
        }

        public int OpenInvoiceCount
        {
            get => openInvoiceCount;
            private set => SetProperty(ref openInvoiceCount, value);
        }

        public int OpenCrmCount
        {
            get => openCrmCount;
            private set => SetProperty(ref openCrmCount, value);
        }

        public int AppointmentCount
        {
            get => appointmentCount;
            private set => SetProperty(ref appointmentCount, value);
        }

        public int TodayAppointmentCount
        {
            get => todayAppointmentCount;
            private set => SetProperty(ref todayAppointmentCount, value);
        }

        public int OverdueCrmCount
        {
            get => overdueCrmCount;
            private set => SetProperty(ref overdueCrmCount, value);
        }

        public int MaterialWarningCount
        {
            get => materialWarningCount;
            private set => SetProperty(ref materialWarningCount, value);
        }

        public decimal OfferTotal
        {
            get => offerTotal;
            private set => SetProperty(ref offerTotal, value);
        }

        public decimal InvoiceTotal
        {
            get => invoiceTotal;
            private set => SetProperty(ref invoiceTotal, value);
        }

        public decimal OpenInvoiceTotal
        {
            get => openInvoiceTotal;
            private set => SetProperty(ref openInvoiceTotal, value);
        }

        public decimal MaterialCostTotal
        {
            get => materialCostTotal;
            private set => SetProperty(ref materialCostTotal, value);
        }

        public decimal ProfitTotal
        {
            get => profitTotal;
            private set => SetProperty(ref profitTotal, value);
        }

        public string LicenseStatus
        {
            get => licenseStatus;
            private set => SetProperty(ref licenseStatus, value);
        }

        public string LicensePlan
        {
            get => licensePlan;
            private set => SetProperty(ref licensePlan, value);
        }

        public string CurrentDateText
        {
            get => currentDateText;
            private set => SetProperty(ref currentDateText, value);
        }

        public string GreetingText
        {
            get => greetingText;
            private set => SetProperty(ref greetingText, value);
        }

        public string DailySummaryText
        {
            get => dailySummaryText;
            private set => SetProperty(ref dailySummaryText, value);
        }

        public string NextStep
        {
            get => nextStep;
            private set => SetProperty(ref nextStep, value);
        }

        public string StatusText
        {
            get => statusText;
            private set => SetProperty(ref statusText, value);
        }

        public ICommand RefreshCommand { get; }

        public ObservableCollection<Models.Project> LatestProjects { get; } = new ObservableCollection<Models.Project>();
        public ObservableCollection<Models.ScheduleItem> UpcomingAppointments { get; } = new ObservableCollection<Models.ScheduleItem>();
        public ObservableCollection<Models.CrmActivity> OpenActivities { get; } = new ObservableCollection<Models.CrmActivity>();
        public ObservableCollection<Models.MaterialItem> MaterialWarnings { get; } = new ObservableCollection<Models.MaterialItem>();

        /// <summary>
        /// Refresh runs at once so that every property and list holds data before the first
        /// binding. RefreshCommand runs the same method again.
        /// </summary>
        public DashboardViewModel()
        {
            RefreshCommand = new RelayCommand(_ => Refresh());
            LanguageManager.LanguageChanged += OnLanguageChanged;

            Refresh();
        }

        /// <summary>
        /// Each service is called once, and every count, total and list below reuses that one
        /// snapshot, so the figures always agree with each other.
        /// </summary>
        public void Refresh()
        {
            var customers = CustomerRepository.GetCustomers("");
            var projects = DatabaseService.GetProjects("");
            var offers = DatabaseService.GetOffers("");
            var invoices = DatabaseService.GetInvoices("");
            var crmActivities = DatabaseService.GetCrmActivities("");
            var scheduleItems = DatabaseService.GetScheduleItems("");
            var materials = DatabaseService.GetMaterials("");
            var materialCalculations = DatabaseService.GetMaterialCalculations("");

            CustomerCount = customers.Count;
            ProjectCount = projects.Count;
            OfferCount = offers.Count;
            InvoiceCount = invoices.Count;

            // A project is active unless its status equals "Abgeschlossen" or "Storniert",
            // ignoring case. A null or empty status therefore counts as active.
            ActiveProjectCount = projects.Count(x =>
                !string.Equals(x.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(x.Status, "Storniert", StringComparison.OrdinalIgnoreCase));

            // Any status that does not normalize to Paid counts as open, including an unknown one.
            // OpenInvoiceTotal uses the same test, so the count and the sum match.
            OpenInvoiceCount = invoices.Count(x => InvoiceStatusCodes.Normalize(x.Status) != InvoiceStatusCodes.Paid);
            OpenCrmCount = crmActivities.Count(x => !string.Equals(x.Status, "Erledigt", StringComparison.OrdinalIgnoreCase));
            // This counts every schedule item not marked "Erledigt", whatever its date, so past
            // items that were never finished are included.
            AppointmentCount = scheduleItems.Count(x => !string.Equals(x.Status, "Erledigt", StringComparison.OrdinalIgnoreCase));
            TodayAppointmentCount = scheduleItems.Count(x =>
                !string.Equals(x.Status, "Erledigt", StringComparison.OrdinalIgnoreCase) &&
                IsToday(x.AppointmentDate));
            // An activity is overdue only if its due date parses and falls strictly before today.
            // One due today is not overdue.
            OverdueCrmCount = crmActivities.Count(x =>
                !string.Equals(x.Status, "Erledigt", StringComparison.OrdinalIgnoreCase) &&
                IsOverdue(x.DueDate));
            // Equality triggers a warning. For example, a stock of 5 m with a minimum of 5 m is
            // flagged, and 5.1 m is not.
            MaterialWarningCount = materials.Count(x => x.StockMeters <= x.MinimumStockMeters);

            // These totals cover every offer and invoice, whatever its status.
            OfferTotal = offers.Sum(x => x.GrossAmount);
            InvoiceTotal = invoices.Sum(x => x.GrossAmount);
            OpenInvoiceTotal = invoices.Where(x => InvoiceStatusCodes.Normalize(x.Status) != InvoiceStatusCodes.Paid).Sum(x => x.GrossAmount);
            MaterialCostTotal = materialCalculations.Sum(x => x.MaterialCost);
            ProfitTotal = materialCalculations.Sum(x => x.Profit);

            LoadLatestProjects(projects);
            LoadUpcomingAppointments(scheduleItems);
            LoadOpenActivities(crmActivities);
            LoadMaterialWarnings(materials);

            var license = LicenseService.GetCurrentLicense();
            LicenseStatus = license.StatusText;
            LicensePlan = license.Plan;

            // This must stay last, because the summary and next-step texts read the count
            // properties assigned above.
            RefreshLocalizedTexts();
        }

        /// <summary>
        /// Only the texts are rebuilt here. Counts and lists keep the values from the last Refresh,
        /// but the date, greeting and status time use the current clock.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(VersionText));
            RefreshLocalizedTexts();
        }

        private void RefreshLocalizedTexts()
        {
            var now = DateTime.Now;
            // Formatting with the current UI culture gives weekday and month names in the chosen
            // language.
            CurrentDateText = now.ToString("dddd, dd. MMMM yyyy", LanguageManager.CurrentCulture);
            GreetingText = BuildGreeting(now.Hour);
            DailySummaryText = BuildDailySummary();
            NextStep = BuildNextStep();
            StatusText = LanguageManager.Format("DashboardStatusUpdated", now.ToString("HH:mm", LanguageManager.CurrentCulture));
        }

        /// <summary>
        /// Hours 0 to 10 give the morning text, 11 to 17 the day text and 18 to 23 the evening
        /// text. For example, 10:59 is morning and 11:00 is day.
        /// </summary>
        private string BuildGreeting(int hour)
        {
            if (hour < 11) return LanguageManager.GetString("DashboardGreetingMorning");
            if (hour < 18) return LanguageManager.GetString("DashboardGreetingDay");
            return LanguageManager.GetString("DashboardGreetingEvening");
        }

        private string BuildDailySummary()
        {
            // OverdueCrmCount is not checked here. Overdue activities are also open, so
            // OpenCrmCount already covers them.
            if (TodayAppointmentCount == 0 && OpenInvoiceCount == 0 && OpenCrmCount == 0 && MaterialWarningCount == 0)
            {
                return LanguageManager.GetString("DashboardSummaryAllGood");
            }

            return LanguageManager.Format("DashboardSummaryDetails", TodayAppointmentCount, OpenInvoiceCount, OpenCrmCount, MaterialWarningCount);
        }

        /// <summary>
        /// The first matching case wins. With 2 overdue activities and 3 open invoices, only the
        /// overdue message is shown.
        /// </summary>
        private string BuildNextStep()
        {
            if (OverdueCrmCount > 0) return LanguageManager.Format("DashboardNextStepOverdueCrm", OverdueCrmCount);
            if (OpenInvoiceCount > 0) return LanguageManager.Format("DashboardNextStepOpenInvoices", OpenInvoiceCount, CurrencyService.Format(OpenInvoiceTotal));
            if (MaterialWarningCount > 0) return LanguageManager.Format("DashboardNextStepMaterialWarnings", MaterialWarningCount);
            if (TodayAppointmentCount > 0) return LanguageManager.Format("DashboardNextStepAppointmentsToday", TodayAppointmentCount);
            return LanguageManager.GetString("DashboardNextStepNone");
        }

        /// <summary>
        /// Projects with the highest Id come first, and the list holds at most six.
        /// </summary>
        private void LoadLatestProjects(IEnumerable<Models.Project> projects)
        {
            LatestProjects.Clear();
            foreach (var project in projects.OrderByDescending(x => x.Id).Take(6))
            {
                LatestProjects.Add(project);
            }
        }

        /// <summary>
        /// Past appointments that are not done sort first. An unreadable date becomes
        /// DateTime.MaxValue through ParseDate and lands at the end. StartTime only breaks ties
        /// within the same date.
        /// </summary>
        private void LoadUpcomingAppointments(IEnumerable<Models.ScheduleItem> appointments)
        {
            UpcomingAppointments.Clear();
            foreach (var appointment in appointments
                .Where(x => !string.Equals(x.Status, "Erledigt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => ParseDate(x.AppointmentDate))
                .ThenBy(x => x.StartTime)
                .Take(6))
            {
                UpcomingAppointments.Add(appointment);
            }
        }

        /// <summary>
        /// Sorting by due date puts overdue activities at the top. Activities with a missing or
        /// unreadable due date go last.
        /// </summary>
        private void LoadOpenActivities(IEnumerable<Models.CrmActivity> activities)
        {
            OpenActivities.Clear();
            foreach (var activity in activities
                .Where(x => !string.Equals(x.Status, "Erledigt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => ParseDate(x.DueDate))
                .Take(6))
            {
                OpenActivities.Add(activity);
            }
        }

        /// <summary>
        /// The lowest stock comes first, regardless of how far below its minimum each item is.
        /// </summary>
        private void LoadMaterialWarnings(IEnumerable<Models.MaterialItem> materials)
        {
            MaterialWarnings.Clear();
            foreach (var material in materials
                .Where(x => x.StockMeters <= x.MinimumStockMeters)
                .OrderBy(x => x.StockMeters)
                .Take(6))
            {
                MaterialWarnings.Add(material);
            }
        }

        /// <summary>
        /// The time of day is dropped, so any parsed moment on the current local date matches.
        /// </summary>
        private static bool IsToday(string value)
        {
            return TryParseDate(value, out var date) && date.Date == DateTime.Today;
        }

        private static bool IsOverdue(string value)
        {
            return TryParseDate(value, out var date) && date.Date < DateTime.Today;
        }

        /// <summary>
        /// DateTime.MaxValue serves as the sort key, so unreadable dates fall behind every real
        /// date in ascending order.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            return TryParseDate(value, out var date) ? date : DateTime.MaxValue;
        }

        /// <summary>
        /// A null or blank value fails at once, so callers treat it as neither today nor overdue.
        /// Otherwise the exact German-style and ISO formats are tried on the trimmed value first.
        /// For example, "3.4.24" matches "d.M.yy" and gives 3 April, with the century chosen by the
        /// de-DE calendar. If no exact format matches, a general de-DE parse of the untrimmed value
        /// is attempted.
        /// </summary>
        private static bool TryParseDate(string value, out DateTime result)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                result = default;
                return false;
            }

            var formats = new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd.MM.yy", "d.M.yy" };
            return DateTime.TryParseExact(value.Trim(), formats, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out result)
                || DateTime.TryParse(value, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out result);
        }
    }
}
