/*
 * Holds the state and helpers behind the monthly profit-and-loss screen. ProfitLossScope keeps one
 * drawn view's month, cost mode, register, request query, server result and trading figures. With
 * these it supplies the view's text, reloads a newly picked month, builds the add-expense page,
 * and voids an expense before redrawing through owner.ShowProfitLoss. PeriodFilter tests sale rows
 * against a half-open day range. RowSelectors is a stateless set of one-line selectors and
 * predicates over checkboxes, payment parts, sale lines, register rows and sync rows, in the shape
 * LINQ calls take.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
  public partial class StaffPortal : Window {
    /// <summary>
    /// Keeps everything needed to redraw the same view, so going back from the add-expense page and
    /// redrawing after a void both reuse these fields rather than rebuilding them.
    /// </summary>
    private sealed class ProfitLossScope
    {
      public DatePicker picker;

      public StaffPortal owner;

      public ComboBox basis;

      public DateTime month;

      public string mode;

      public long? net;

      public StaffPortal.TradingMonth trading;

      public DataGrid expenseTable;

      /// <summary>
      /// The register this view was drawn for. Actions compare it by reference with owner.register,
      /// so a view left over after the register changes does nothing.
      /// </summary>
      public RegisterStorage source;

      /// <summary>
      /// Must be in the same order as the rows of expenseTable, because the grid's SelectedIndex is
      /// used directly as an index into this list.
      /// </summary>
      public List<JObject> entries;

      /// <summary>
      /// Base request for this view. It is cloned before an action is added, so later redraws still
      /// get the unmodified query.
      /// </summary>
      public JObject query;

      public Button remove;

      public JObject accounts;

      /// <summary>
      /// Throws PortalError when no date is picked. Any day is moved to the first of its month, so
      /// picking the 17th loads the month that starts on the 1st.
      /// </summary>
      internal async Task LoadSelectedMonth()
      {
        DateTime? selectedDate = picker.SelectedDate;
        if (!selectedDate.HasValue)
          throw new PortalError("invalid_period");
        DateTime value = picker.SelectedDate.Value;
        await owner.LoadProfitLoss(new DateTime(value.Year, value.Month, 1), StaffPortal.ChoiceKey(basis));
      }

      public string MonthTitle()
      {
        return this.month.ToString("MMMM yyyy", this.owner.DisplayCulture);
      }

      public string Explanation()
      {
        // Only StockInvoiceCost selects the stock explanation; every other mode string gets the
        // catalog one.
        return owner.T(mode == StockInvoiceCost ? "profitLossStockExplanation" : "profitLossCatalogExplanation");
      }

      public string NetLine()
      {
        // A null net shows the unavailable text in place of an amount.
        return string.Concat(
          owner.T("profitLossNet"),
          " · ",
          this.net.HasValue ? StaffPortal.Rm(this.net.Value) : this.owner.T("profitLossUnavailable"));
      }

      public string MissingCostNote()
      {
        return this.owner.F("profitLossMissingCost", (object) this.trading.UncostedLines);
      }

      public string LegacyCostsNote()
      {
        return this.owner.F("profitLossLegacyCosts", (object) this.trading.EstimatedLines);
      }

      public string LegacyPayNote()
      {
        return this.owner.T("profitLossLegacyPay");
      }

      public string SyncPendingNote()
      {
        return this.owner.T("profitLossSyncPending");
      }

      public string RefundNote()
      {
        return this.owner.T("profitLossRefundNote");
      }

      public string[] ExpenseRow(JObject row)
      {
        return new string[3]
        {
          DateTime.ParseExact((string) row["expense_date"], "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("d", this.owner.DisplayCulture),
          (string) row["description"],
          StaffPortal.Rm((long) row["amount"])
        };
      }

      public string NoExpensesText()
      {
        return this.owner.T("profitLossNoExpenses");
      }

      public Task OpenAddExpense()
      {
        return this.owner.Screen(new Action(this.ShowAddExpense));
      }

      public void ShowAddExpense()
      {
        this.BuildAddExpensePage();
      }

      internal async Task VoidSelectedExpense()
      {
        // Returns silently unless a row is selected, the role is CEO and the view's register is
        // still the current one.
        if (expenseTable.SelectedIndex < 0 || owner.registerRole != "CEO" || !object.ReferenceEquals(owner.register, source))
          return;
        JObject entry = entries[expenseTable.SelectedIndex];
        if (!owner.ConfirmAction("profitLossVoidExpense", "profitLossVoidConfirm", "profitLossVoidExpense", "cancel", "profitLoss", true))
          return;
        // Deep-cloned so that adding action and expense_key leaves query unchanged for later
        // redraws.
        JObject request = (JObject) query.DeepClone();
        request["action"] = (JToken) "void";
        request["expense_key"] = entry["expense_key"];
        JObject result = await owner.Request("profit-loss", request, false, new CancellationToken());
        // The request is awaited, so by now the window may have closed or the register may have
        // changed. The view is redrawn only when neither happened, with the void response taking
        // the place of accounts.
        if (!owner.closed && object.ReferenceEquals(owner.register, source))
          owner.ShowProfitLoss(source, month, mode, query, result, trading);
      }

      public void OnExpenseSelectionChanged(object b, SelectionChangedEventArgs __)
      {
        // Keeps the remove button enabled only while a row is selected.
        this.remove.IsEnabled = this.expenseTable.SelectedIndex >= 0;
      }

      public void BuildAddExpensePage()
      {
        StaffPortal.ExpenseForm form = new StaffPortal.ExpenseForm();
        form.scope = this;
        owner.DeskPage("profitLossAddExpense", new Action(this.ReturnToProfitLoss));
        owner.SettingsCard((string) null, (Panel) null);
        owner.Caption(new Func<string>(this.MonthCaption), true);
        // Today's date in Malaysia time is the default if it falls within the month; otherwise the
        // first of the month is. dateTime2 is the exclusive end, so a month starting on the 1st
        // limits the picker to that 1st through the day before the next month's 1st.
        DateTime dateTime = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
        DateTime dateTime2 = month.AddMonths(1);
        form.expenseDate = owner.CustomerHistoryDate("invoiceDate", new DateTime?((dateTime >= month && dateTime < dateTime2) ? dateTime : month));
        form.expenseDate.DisplayDateStart = new DateTime?(month);
        form.expenseDate.DisplayDateEnd = new DateTime?(dateTime2.AddDays(-1.0));
        form.description = owner.Input("profitLossExpenseDescription", "");
        // Input is capped at 250 characters for the description and 16 for the amount.
        form.description.MaxLength = 250;
        form.cost = owner.Input("amount", "");
        form.cost.MaxLength = 16;
        // A new 32-hex-digit key is made each time the page is built and kept on the form for
        // SaveExpense.
        form.key = Guid.NewGuid().ToString("N");
        owner.ActionButton("saveLocal", new Func<Task>(form.SaveExpense), true, false, false);
        owner.formColumn = null;
      }

      public void ReturnToProfitLoss()
      {
        // Redraws from the stored accounts and trading figures without sending a new request.
        owner.ShowProfitLoss(this.source, this.month, mode, this.query, this.accounts, this.trading);
      }

      public string MonthCaption()
      {
        return this.month.ToString("MMMM yyyy", this.owner.DisplayCulture);
      }
    }

    private sealed partial class ExpenseForm
    {
      public TextBox description;

      public DatePicker expenseDate;

      public string key;

      public TextBox cost;

      public StaffPortal.ProfitLossScope scope;
    }

    /// <summary>
    /// Covers the half-open day range from `from` up to, but not including, `until`.
    /// </summary>
    private sealed class PeriodFilter
    {
      public DateTime from;

      public DateTime until;

      internal bool Contains(DateTime day)
      {
        // With from on the 1st and until on the next month's 1st, the month's last day is inside
        // and the next 1st is outside.
        if (day >= this.from)
          return day < this.until;
        return false;
      }

      internal bool IsSaleInPeriod(JObject row)
      {
        // Only sales that StockVoid does not flag count, and only the date part of
        // CustomerLedger.Time is tested.
        if ((string) row["kind"] == "sale" && !StaffPortal.StockVoid(row))
          return this.Contains(CustomerLedger.Time(row).Date);
        return false;
      }
    }

    [Serializable]
    private sealed class RowSelectors
    {
      /// <summary>
      /// A single shared instance; the class has no fields, so calls never depend on one another.
      /// </summary>
      public static readonly StaffPortal.RowSelectors Instance = new StaffPortal.RowSelectors();

      /// <summary>
      /// The box must be both checked and enabled; a null IsChecked counts as unchecked.
      /// </summary>
      internal bool IsCheckedAndEnabled(KeyValuePair<string, CheckBox> entry)
      {
        if (entry.Value.IsChecked.GetValueOrDefault())
          return entry.Value.IsEnabled;
        return false;
      }

      internal string CheckedKey(KeyValuePair<string, CheckBox> entry)
      {
        return entry.Key;
      }

      internal long PartAmount1((string receipt, long amount) part)
      {
        return part.amount;
      }

      /// <summary>
      /// Builds a JSON object with the two keys receipt and amount.
      /// </summary>
      internal JObject PartToJson((string receipt, long amount) part)
      {
        JObject jobject = new JObject();
        jobject["receipt"] = ((JToken) part.receipt);
        jobject["amount"] = ((JToken) part.amount);
        return jobject;
      }

      internal string PartReceipt((string receipt, long amount) part)
      {
        return part.receipt;
      }

      internal long PartAmount2((string receipt, long amount) part)
      {
        return part.amount;
      }

      internal long PartAmount3((string receipt, long amount) part)
      {
        return part.amount;
      }

      internal long LineAmount1(JToken line)
      {
        return (long) line["amount"];
      }

      internal long LineAmount2(JToken line)
      {
        return (long) line["amount"];
      }

      internal bool IsEnabledRow1(JObject row)
      {
        bool? enabled = (bool?) StaffPortal.Body(row)["enabled"];
        // Only an explicit false disables a row; a missing or null enabled flag counts as enabled.
        return !(enabled.HasValue && enabled.Value == false);
      }

      internal IEnumerable<string> SectionIds((string key, string[] ids) section)
      {
        return section.ids;
      }

      internal bool IsMyKasihLine(JToken l)
      {
        // A missing or null myKasih flag counts as false.
        return ((bool?) l["myKasih"]).GetValueOrDefault();
      }

      internal long LineTotal(JToken l)
      {
        // Divides qty times price by 1000, rounding half up for non-negative products. For
        // example, qty 1500 and price 333 give 499500 + 500 = 500000, and dividing by 1000 gives
        // 500.
        return ((long) l["qty"] * (long) l["price"] + 500L) / 1000L;
      }

      internal bool IsManualPrice1(JToken line)
      {
        return ((bool?) line["manualPrice"]).GetValueOrDefault();
      }

      internal bool IsManualPrice2(JToken line)
      {
        return ((bool?) line["manualPrice"]).GetValueOrDefault();
      }

      internal bool IsEnabledRow2(JObject row)
      {
        bool? enabled = (bool?) StaffPortal.Body(row)["enabled"];
        return !(enabled.HasValue && enabled.Value == false);
      }

      internal string RowId(JObject row)
      {
        return StaffPortal.Id(row);
      }

      internal bool IsWeighedSale(JObject row)
      {
        return SaleAmounts.IsWeighed(StaffPortal.Body(row));
      }

      /// <summary>
      /// The inverse of the manualPrice test, so a line with no manualPrice flag counts as
      /// automatic.
      /// </summary>
      internal bool IsAutomaticPrice(JToken line)
      {
        return !((bool?) line["manualPrice"]).GetValueOrDefault();
      }

      internal string RuleId(JObject rule)
      {
        return (string) rule["id"];
      }

      internal bool IsCustomerPricePending(JToken line)
      {
        return ((bool?) line["customerPricePending"]).GetValueOrDefault();
      }

      internal bool IsMyKasihBook(JToken l)
      {
        return (string) l["book"] == "mykBook";
      }

      internal bool IsManualPrice3(JToken line)
      {
        return ((bool?) line["manualPrice"]).GetValueOrDefault();
      }

      internal string RecordId(JObject row)
      {
        return (string) row["id"];
      }

      internal bool IsChecked1(StaffPortal.SelectableRegisterRow item)
      {
        return item.Checked;
      }

      internal bool IsChecked2(StaffPortal.SelectableRegisterRow item)
      {
        return item.Checked;
      }

      internal JObject CheckedRecord(StaffPortal.SelectableRegisterRow item)
      {
        return item.Record;
      }

      internal string CheckedRecordId(StaffPortal.SelectableRegisterRow item)
      {
        return StaffPortal.Id(item.Record);
      }

      internal string Period(JToken row)
      {
        return (string) row["period"];
      }

      internal bool IsStockReturn1(JObject row)
      {
        return (string) row["kind"] == "stockReturn";
      }

      internal long RowTotal(JObject row)
      {
        return (long) StaffPortal.Body(row)["total"];
      }

      internal bool IsStockReturn2(JObject row)
      {
        return (string) row["kind"] == "stockReturn";
      }

      internal IEnumerable<JToken> RowLines(JObject row)
      {
        return StaffPortal.Body(row)["lines"];
      }

      internal long LineQty1(JToken line)
      {
        return (long) line["qty"];
      }

      internal long LineQty2(JToken line)
      {
        return (long) line["qty"];
      }

      internal long LineQty3(JToken line)
      {
        return (long) line["qty"];
      }

      internal bool IsNotNull(string value)
      {
        return value != null;
      }

      internal bool IsFailedSyncRow(JObject item)
      {
        // Needs both the syncRowError result from tw and a non-null id, so rows without an id are
        // never picked.
        return StaffPortal.SyncRowStatus(item) == "syncRowError" && (string) item["id"] != null;
      }

      internal string SyncId(JObject item)
      {
        return (string) item["id"];
      }

      internal string GroupKey(IGrouping<string, JObject> group)
      {
        return group.Key;
      }

      internal JObject FirstOfGroup(IGrouping<string, JObject> group)
      {
        // Keeps only the first item of each group, leaving one item per key.
        return group.First<JObject>();
      }

      internal bool IsFailedSync((JObject Row, JObject Sync) item)
      {
        return StaffPortal.SyncRowStatus(item.Sync) == "syncRowError";
      }

      internal string SyncRowId((JObject Row, JObject Sync) item)
      {
        return (string) item.Sync["id"];
      }

      internal (JObject Row, JObject Sync) AsSyncPair(JObject item)
      {
        // Pairs the item with a null Row, so only selectors that read Sync, such as IsFailedSync
        // and SyncRowId, work on these pairs.
        return ((JObject) null, item);
      }
    }
  }
}
