/*
 * These nested scope classes hold the state of the portal's customer screens and turn button
 * clicks into calls back into the portal: customer price rules, the customer list, the customer
 * editor and a customer's transaction history. Most actions run through portal.RunAction and
 * portal.Screen and capture a Reopen or back delegate first, so the user returns to the same
 * search, filter and offset afterwards. Refresh paths sync the register and rebuild the screen
 * only if the window is still open, the same register and list are current and no status key is
 * set. The history scope keeps a filtered list in the same order as the grid rows, so a selected
 * index maps back to its JObject record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        private sealed partial class CustomerPricesScope
        {
            internal Action Reopen()
            {
                // The search term and offset are read now, not when the delegate runs, so
                // returning restores the list as it was before another screen replaced it.
                string term=portal.inventoryList.Search;
                int start=portal.inventoryList.Offset;
                return () => portal.CustomerPrices(customer, back, term, start);
            }

            internal Task Select(JObject rule)
            {
                return portal.RunAction(() => portal.Screen(() => {
                    // The window may have closed, the register may have changed or the permission
                    // may have been lost since the click; any of these ends the action silently.
                    if(portal.closed || source!=portal.register || !portal.CanManageCustomerPrices)
                        return;
                    // Taken before the product lookup, so the return delegate reflects the list as
                    // it stood when the action started.
                    Action reopen=Reopen();
                    // With no rule, a product is picked from the register's product records
                    // instead; a null from either path ends the action without opening the editor.
                    JObject product=rule!=null ? ProductForRule(rule)
                        : portal.FindSalesProduct(source.Records(new[] {"product"}), null);
                    // Only an explicit enabled=false blocks editing, because a missing value gives
                    // a null that is not equal to false. The register and closed checks are
                    // repeated because the lookup ran in between.
                    if(product!=null && (bool?)Body(product)["enabled"]!=false && source==portal.register && !portal.closed)
                        portal.EditCustomerPrice(customer, product, reopen);
                }));
            }

            internal Task Refresh()
            {
                return portal.RunAction(RefreshAsync);
            }

            internal async Task RefreshAsync()
            {
                InventoryList list=portal.inventoryList;
                Action reopen=Reopen();
                // The list and reopen delegate were captured before this await. Afterwards the
                // list reference is compared, so a newer list instance means the user moved on and
                // is not pulled back.
                await portal.SyncRegister();
                if(!portal.closed && source==portal.register && list==portal.inventoryList && portal.statusKey==null)
                    reopen();
            }

            internal Task Remove(JObject rule)
            {
                return portal.RunAction(() => portal.Screen(() => {
                    // A cancelled confirmation, or a register change or window close during the
                    // dialog, ends the action without saving.
                    if(!portal.ConfirmAction("customerPriceRemove", "customerPriceRemoveHelp",
                                          "customerPriceRemove", "cancel", "customer", false) ||
                       source!=portal.register || portal.closed)
                        return;
                    Action reopen=Reopen();
                    // The removal is saved with state "removed", amount 0 and the existing rule
                    // passed along, and then the price list is reopened.
                    portal.SaveCustomerPrice(customerId, (string)Body(rule)["product"], "removed", rule, 0L, null);
                    reopen();
                }));
            }
        }

        /// <summary>
        /// The customer list state: transactions grouped by customer id, the reference day and
        /// prebuilt ledgers keyed by id. The debt checks and RowFor index ledgers directly, so an
        /// id missing from it throws KeyNotFoundException.
        /// </summary>
        private sealed class CustomersScope
        {
            public ILookup<string,JObject> transactions;
            public DateTime day;
            public StaffPortal portal;
            public RegisterStorage db;
            public Dictionary<string,CustomerLedger> ledgers;
            public bool canViewDebt;

            internal CustomerLedger Ledger(JObject row)
            {
                // An ILookup indexer returns an empty sequence for an unknown key, so a customer
                // with no transactions gets a ledger over nothing rather than an error.
                return new CustomerLedger(transactions[Id(row)], day);
            }

            internal Action Reopen()
            {
                InventoryList list=portal.inventoryList;
                string term=list.Search;
                string mode=list.FilterKey;
                int offset=list.Offset;
                return () => portal.Customers(term, offset, mode);
            }

            internal Task Edit(JObject row)
            {
                return portal.RunAction(() => portal.Screen(() => portal.CustomerEditor(row, Reopen())));
            }

            internal Task Refresh()
            {
                return portal.RunAction(RefreshAsync);
            }

            internal async Task RefreshAsync()
            {
                InventoryList list=portal.inventoryList;
                Action reopen=Reopen();
                await portal.SyncRegister();
                if(!portal.closed && db==portal.register && list==portal.inventoryList && portal.statusKey==null)
                    reopen();
            }

            internal bool HasDebt(JObject row)
            {
                // Only a positive balance counts as debt. IsSettled needs exactly zero, so a
                // negative balance, for example -500, is neither in debt nor settled.
                return ledgers[Id(row)].Balance>0L;
            }

            internal bool HasTodayDebt(JObject row)
            {
                return ledgers[Id(row)].Today>0L;
            }

            internal bool IsSettled(JObject row)
            {
                return ledgers[Id(row)].Balance==0L;
            }

            internal Task MonthlyDebt(JObject row)
            {
                return portal.RunAction(() => portal.Screen(() => portal.CustomerMonthlyDebt(row, Reopen())));
            }

            internal Task OutputBalance(JObject row)
            {
                return portal.RunAction(() => portal.OutputCustomerBalance(row));
            }

            internal Task Pay(JObject row)
            {
                return portal.RunAction(() => portal.Screen(() => portal.CustomerPayment(row, Reopen(), null)));
            }

            internal Task CashHistory(JObject row)
            {
                return portal.RunAction(() => portal.Screen(() =>
                    portal.CustomerHistory(row, "customerCashHistory", Reopen(), null, null)));
            }

            internal Task Prices(JObject row)
            {
                // The price screen opens with an empty search at offset 0, while Reopen still
                // returns to this list's own search, filter and offset.
                return portal.RunAction(() => portal.Screen(() => portal.CustomerPrices(row, Reopen(), "", 0)));
            }

            /// <summary>
            /// Returns a handler per history mode, so one method serves several row buttons; the
            /// row is supplied when the handler is called.
            /// </summary>
            internal Func<JObject,Task> History(string mode)
            {
                return row => portal.RunAction(() => portal.Screen(() =>
                    portal.CustomerHistory(row, mode, Reopen(), null, null)));
            }

            internal InventoryList.Row RowFor(JObject row)
            {
                JObject body=Body(row);
                CustomerLedger ledger=ledgers[Id(row)];
                // Missing contact or city become empty strings, so the grid never gets a null
                // cell.
                List<string> cells=new List<string> {Id(row), RecordName(row), (string)body["contact"] ?? "", (string)body["city"] ?? ""};
                // The three debt cells are added only when debt may be viewed, so a row has 5 or 8
                // cells, and the grid's columns must match that count.
                if(canViewDebt)
                    cells.AddRange(new[] {Rm(ledger.Today), Rm(ledger.Balance), portal.DebtLimitText(body)});
                // A missing enabled value shows as active; only an explicit false shows as
                // inactive.
                cells.Add(portal.T((bool?)body["enabled"]==false ? "inactiveRecord" : "customerActive"));
                return new InventoryList.Row(row, cells.ToArray());
            }
        }

        /// <summary>
        /// The editor's controls and records. Save copies the control values into body and saves it
        /// with original passed alongside, then calls back.
        /// </summary>
        private sealed class CustomerEditorScope
        {
            public ComboBox limitMode;
            public StaffPortal portal;
            public StackPanel membership;
            public ComboBox type;
            public JObject original;
            public Action back;
            public JObject body;
            public TextBox name;
            public TextBox phone;
            public TextBox state;
            public TextBox city;
            public TextBox address;
            public TextBox buyerId;
            public ComboBox status;
            public TextBox memberCode;
            public TextBox points;
            public ComboBox level;
            public bool configureLimit;
            public TextBox limitAmount;

            internal bool IsLimitedDebt()
            {
                return ChoiceKey(limitMode)=="customerLimitedDebt";
            }

            internal void UpdateMembership()
            {
                // The membership panel is shown only when the chosen type key is "member".
                membership.Visibility=ChoiceKey(type)=="member" ? Visibility.Visible : Visibility.Collapsed;
            }

            internal void TypeChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateMembership();
            }

            internal void OpenPrices()
            {
                // Leaving the price screen builds a new editor from original and the same back
                // action; the current control contents are not passed to it.
                portal.CustomerPrices(original, ReturnToEditor, "", 0);
            }

            internal void ReturnToEditor()
            {
                portal.CustomerEditor(original, back);
            }

            internal Func<string> LoyaltyText(decimal balance)
            {
                // The "0.##" format drops trailing zeros, so 12.50 shows as 12.5 and 3 shows as 3.
                return () => portal.F("loyaltyBalance", balance.ToString("0.##"));
            }

            internal void Save()
            {
                // Each text field goes through CustomerText with its own length argument, for
                // example 200 for contact and 30 for buyerId.
                body["name"]=CatalogName(name.Text);
                body["contact"]=CustomerText(phone,200);
                body["state"]=CustomerText(state,100);
                body["city"]=CustomerText(city,100);
                body["address"]=CustomerText(address,250);
                body["buyerId"]=CustomerText(buyerId,30);
                body["enabled"]=ChoiceKey(status)=="customerActive";
                body["customerType"]=ChoiceKey(type);
                bool member=ChoiceKey(type)=="member";
                body["member"]=member;
                // For non-members the code, points and level are blanked, so membership data from
                // an earlier member type is not kept.
                body["memberCode"]=member ? CustomerText(memberCode,80) : "";
                // Points are parsed by Units with bounds 0 and 999999999.
                body["memberPoints"]=member ? Units(points.Text,100,0L,999999999L) : 0L;
                body["memberLevel"]=member ? ChoiceKey(level) : "";
                // The debt limit is written only when this editor configures it; otherwise body
                // keeps whatever debtLimit it already had. Only the CEO role with debt limits
                // supported may set it, and anyone else gets ceo_required.
                if(configureLimit) {
                    if(portal.registerRole!="CEO" || !portal.customerDebtLimitSupported)
                        throw new PortalError("ceo_required");
                    // Unlimited mode stores JSON null; limited mode parses the amount with bounds
                    // 0 and MaximumCountedCash.
                    body["debtLimit"]=ChoiceKey(limitMode)=="customerLimitedDebt"
                        ? new JValue(Units(limitAmount.Text,100,0L,MaximumCountedCash)) : JValue.CreateNull();
                }
                // A failed permission check throws before the save, so nothing is stored and back
                // is not called.
                portal.RequirePermission("customerEdit");
                portal.register.Save("customer",body,original,null);
                back();
            }
        }

        private sealed partial class CustomerHistoryScope
        {
            /// <summary>
            /// from and to are the range this screen was built with, while the starts and ends
            /// pickers hold pending choices. filtered matches the grid rows one for one, and shown
            /// is the list the search filters.
            /// </summary>
            public JObject customer;
            public StaffPortal portal;
            public DatePicker starts;
            public DatePicker ends;
            public string mode;
            public Action back;
            public Button clearDates;
            public DateTime? from;
            public DateTime? to;
            public Action returnToHistory;
            public bool debtReceipts;
            public CustomerLedger ledger;
            public bool paymentHistory;
            public Dictionary<string,string> debtNumbers;
            public DataGrid table;
            public List<JObject> filtered;
            public Button open;
            public Button paySelected;
            public TextBox search;
            public List<JObject> shown;

            internal string CustomerTitle()
            {
                return RecordName(customer);
            }

            internal Task ApplyDates()
            {
                return portal.Screen(ApplyDatesNow);
            }

            internal void ApplyDatesNow()
            {
                DateTime? start=starts.SelectedDate;
                DateTime? end=ends.SelectedDate;
                // A start date after the end date throws invalid_date_range; equal dates are
                // allowed and give a single day.
                if(start.HasValue && end.HasValue && start.Value>end.Value)
                    throw new PortalError("invalid_date_range");
                // The whole history screen is rebuilt for the new range rather than filtered in
                // place.
                portal.CustomerHistory(customer, mode, back, start, end);
            }

            internal Task ClearDates()
            {
                return portal.Screen(ClearDatesNow);
            }

            internal void ClearDatesNow()
            {
                portal.CustomerHistory(customer, mode, back, null, null);
            }

            internal void UpdateClearDates()
            {
                // Clear stays enabled while either the applied range or a picked date is set, so
                // picks that were never applied can also be cleared.
                clearDates.IsEnabled=from.HasValue || to.HasValue ||
                                     starts.SelectedDate.HasValue || ends.SelectedDate.HasValue;
            }

            internal void StartsChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateClearDates();
            }

            internal void EndsChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateClearDates();
            }

            internal void Reload()
            {
                portal.CustomerHistory(customer, mode, back, from, to);
            }

            internal Task Pay()
            {
                return portal.Screen(PayNow);
            }

            internal void PayNow()
            {
                // A null third argument opens a payment without a chosen receipt; PaySelectedNow
                // passes the selected record's id instead.
                portal.CustomerPayment(customer, returnToHistory, null);
            }

            internal bool InRange(JObject row)
            {
                // Only dates are compared and both ends are inclusive, so with from and to both on
                // the 5th, a transaction at 23:59 on the 5th is kept.
                return (!from.HasValue || CustomerLedger.Time(row).Date>=from.Value.Date) &&
                       (!to.HasValue || CustomerLedger.Time(row).Date<=to.Value.Date);
            }

            internal string[] Cells(JObject row)
            {
                JObject body=Body(row);
                string method=(string)body["method"];
                // Without a reference the record id is used; sales and debt payments then replace
                // it below.
                string reference=(string)body["reference"] ?? Id(row);
                switch((string)row["kind"]) {
                case "sale":
                    reference=SalesInvoiceRecord.DisplayNumber(reference, Id(row));
                    break;
                case "debtPayment":
                    // A debt payment shows its receipt number when one is set, and keeps the
                    // reference otherwise.
                    if(!string.IsNullOrEmpty((string)body["receipt"]))
                        reference=(string)body["receipt"];
                    break;
                }
                string time=CustomerLedger.Time(row).ToString("g", portal.DisplayCulture);
                // Debt receipts get six cells. A remaining of 0 is paid and a remaining equal to
                // the total is unpaid; for example, total 5000 with 2000 remaining is partial and
                // shows 3000 paid. A receipt with total 0 counts as paid.
                if(debtReceipts) {
                    long total=(long)body["total"];
                    long remaining=ledger.Remaining(row);
                    string state=remaining==0L ? "customerReceiptPaid" : remaining==total ? "customerReceiptUnpaid" : "customerReceiptPartial";
                    return new[] {time, reference, Rm(total), Rm(total-remaining), Rm(remaining), portal.T(state)};
                }
                // An empty method shows as a dash rather than a translated empty key.
                string[] values=new[] {time, reference, string.IsNullOrEmpty(method) ? "—" : portal.T(method),
                                       Rm((long)body["total"]), (string)body["note"] ?? ""};
                if(!paymentHistory)
                    return values;
                // Payment history adds a sixth cell: the debt month label if one is set, else the
                // receipts it was allocated to. These use debtNumbers, falling back to
                // DisplayNumber with the id, and an empty result shows as a dash.
                string month=(string)body["debtMonth"];
                string receipts=month!=null && month.Length>0 ? portal.DebtMonthLabel(month)
                    : string.Join(", ", CustomerLedger.ReceiptAllocations(body).Select(part => {
                        string number;
                        return debtNumbers.TryGetValue(part.Item1, out number)
                            ? number : SalesInvoiceRecord.DisplayNumber(null, part.Item1);
                    }));
                return values.Concat(new[] {receipts.Length==0 ? "—" : receipts}).ToArray();
            }

            internal void SizeColumns()
            {
                // Widths never drop below 620 in total. Each ratio set sums to 1 and its length
                // must match the column count; for example, an ActualWidth of 1022 gives 1000, so
                // the first debt-receipt column is 190.
                double total=Math.Max(620d, table.ActualWidth-22d);
                double[] ratios=debtReceipts ? new[] {.19,.20,.16,.15,.14,.16}
                    : mode=="customerPaymentHistory" ? new[] {.17,.20,.14,.13,.20,.16} : new[] {.18,.26,.16,.16,.24};
                for(int index=0; index<ratios.Length; index++)
                    table.Columns[index].Width=new DataGridLength(total*ratios[index]);
            }

            internal void TableSizeChanged(object sender, SizeChangedEventArgs e)
            {
                if(e.WidthChanged)
                    SizeColumns();
            }

            internal void OpenSelected()
            {
                // SelectedIndex indexes filtered because the grid's ItemsSource is built from
                // filtered in the same order.
                if(table.SelectedIndex>=0)
                    portal.Receipt(filtered[table.SelectedIndex], returnToHistory, "back");
            }

            internal Task ShowSelected()
            {
                return portal.Screen(OpenSelected);
            }

            internal Task PaySelected()
            {
                return portal.Screen(PaySelectedNow);
            }

            internal void PaySelectedNow()
            {
                if(table.SelectedIndex<0)
                    return;
                portal.CustomerPayment(customer, returnToHistory, Id(filtered[table.SelectedIndex]));
            }

            internal void UpdateActions()
            {
                open.IsEnabled=table.SelectedIndex>=0;
                // paySelected is null on screens without that button; it is enabled only when the
                // selected receipt still has an amount remaining.
                if(paySelected!=null)
                    paySelected.IsEnabled=table.SelectedIndex>=0 &&
                                          ledger.Remaining(filtered[table.SelectedIndex])>0L;
            }

            internal void SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateActions();
            }

            internal async void OpenOnDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // The event is ignored if already handled or if opening is disabled. It is then
                // marked handled so an outer handler does not open the receipt a second time.
                if((e!=null && e.Handled) || open==null || !open.IsEnabled)
                    return;
                if(e!=null)
                    e.Handled=true;
                await ShowSelectedFromTable();
            }

            internal Task ShowSelectedFromTable()
            {
                return portal.Screen(OpenSelected);
            }

            internal void Filter()
            {
                HistorySearch match=new HistorySearch();
                match.history=this;
                match.term=search.Text.Trim();
                // The filtered list is rebuilt from shown before the grid, and the actions are
                // updated afterwards, because selection indexes now refer to the new list.
                filtered=shown.Where(match.Matches).ToList();
                table.ItemsSource=filtered.Select(Cells).ToList();
                UpdateActions();
            }

            internal void SearchChanged(object sender, TextChangedEventArgs e)
            {
                Filter();
            }
        }
    }
}
