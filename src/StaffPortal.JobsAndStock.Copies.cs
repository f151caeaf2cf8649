/*
 * Builds several back-office screens by adding cards to Main: a job-role editor whose permission
 * boxes follow prerequisite rules, a stock-return editor that caps quantities and amounts against
 * the source invoice and earlier returns, a filterable stock-invoice list, and a receipt output
 * dialog. Screens are rebuilt rather than patched: saving, cancelling or refreshing calls the
 * screen method again with captured arguments. The register in use is captured when a screen opens
 * and compared by reference before posting or refreshing, so work begun against one register is
 * not applied after it has been replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
  public partial class StaffPortal : Window {
    /// <summary>
    /// When SelectedJob yields no job the screen creates a new role, otherwise it edits that job's
    /// permissions; back is passed through every rebuild so the final exit still works after saves.
    /// </summary>
    void ShowJobs(JToken company, JArray jobs, Action back) {
      JToken job = null;
      TextBox name = null;
      // Cancel rebuilds from the same jobs array, discarding unsaved checkbox changes.
      var cancel = new Action(delegate { ShowJobs(company, jobs, back); });
      var choices = new System.Collections.Generic.Dictionary<string, CheckBox>(StringComparer.Ordinal);
      var hints = new System.Collections.Generic.Dictionary<string, TextBlock>(StringComparer.Ordinal);
      // Each child permission is enabled only while its parent is enabled and checked, and its
      // prerequisite hint shows while it is disabled. Both dictionaries are indexed directly, so
      // every key and parent in JobPermissionDependencies must be a rendered permission.
      void SyncJobPermissions() {
        foreach (var dependency in JobPermissionDependencies) { var parent = choices[dependency.Value]; var child = choices[dependency.Key]; child.IsEnabled = parent.IsEnabled && parent.IsChecked.GetValueOrDefault(); hints[dependency.Key].Visibility = child.IsEnabled ? Visibility.Collapsed : Visibility.Visible; }
      }
      var form = Card(""); job = SelectedJob(form, jobs, "editJob", "editJobHelp");
      if (job != null) { form.Children.Add(Sub(() => (string)job["title"])); form.Children.Add(Sub(T("jobPermissionsIntro"))); }
      // A new job starts with two permissions ticked; an existing job starts from its saved list.
      List<string> keys = job == null ? new[] {"open_end_of_day","open_customer_readonly"}.ToList() : job["permissions"].Values<string>().ToList();
      name = Field("newJobTitle", job == null ? "" : job["title"], VirtualKit.Small);
      form.Children.Add(name);
      form.Children.Add(Sub(T("newJobTitleHelp")));
      var sections = new WrapPanel();
      form.Children.Add(sections);
      Main.Children.Add(form);
      // Permissions are placed by section, so a permission whose JobPermissionGroup is not among
      // these names gets no checkbox and can never be saved.
      var sectionNames = new[] {"transactions","salesDocuments","deptInventory","deskShip","stockBatch","suppliers","accounts","closing"};
      foreach (var section in sectionNames) {
        var card = Card("");
        card.Children.Add(SmallLabel("jobPermissionGroup_" + section));
        // The section buttons at the top scroll to their card.
        sections.Children.Add(Secondary("jobPermissionGroup_" + section, () => card.BringIntoView()));
        foreach (var key in PosModel.ServerPermissions) {
          if (JobPermissionGroup(key) != section) continue;
          var choice = Check("jobPerm_" + key, keys.Contains(key));
          string parent = null;
          // If several dependency entries share this key, the last one's parent is used.
          foreach (var dependency in JobPermissionDependencies) if (dependency.Key == key) parent = dependency.Value;
          Localize(() => choice.Content = T("jobPerm_" + key));
          AddTip(choice, () => T("jobHelp_" + key));
          choice.Checked += delegate { SyncJobPermissions(); };
          choice.Unchecked += delegate { SyncJobPermissions(); };
          choices.Add(key, choice); card.Children.Add(choice);
          if (parent != null) {
            var hint = Sub(() => F("jobPermissionPrerequisite", T("jobPerm_" + parent)));
            hints.Add(key, hint); card.Children.Add(hint);
          }
        }
        Main.Children.Add(card);
      }
      var actions = Card("");
      actions.Children.Add(Secondary("jobPermissionsHelpTitle", delegate { StaffPortal.JobPermissionReference(false); }));
      var save = Primary("save", async delegate {
        // Only boxes that are both ticked and enabled are sent, so a dependent left ticked while
        // its prerequisite is off is dropped from the request.
        var request = new JObject { ["company_id"] = company["id"], ["permission_model"] = 2, ["permissions"] = new JArray(choices.Where(entry => entry.Value.IsChecked.GetValueOrDefault() && entry.Value.IsEnabled).Select(entry => entry.Key)) };
        // A new job is sent with its trimmed title; an existing job is identified only by job_id.
        if (job == null) request["title"] = name.Text.Trim(); else request["job_id"] = job["id"];
        var response = await Request("jobs/add", request, false);
        // The jobs list returned by the server replaces the local one before the screen is
        // rebuilt.
        Screen(delegate { ShowJobs(company, (JArray)response["jobs"], back); });
      }); save.Margin = new Thickness(0, 16, 0, 0); actions.Children.Add(save);
      actions.Children.Add(Secondary("cancel", () => Screen(cancel)));
      actions.Children.Add(Secondary("back", back));
      Main.Children.Add(actions);
      // Runs once after every box exists to set the starting enabled states and hints.
      SyncJobPermissions();
    }

    /// <summary>
    /// Quantities are kept in thousandths, so a quantity of 1.5 is stored as 1500 and shown again
    /// as 1.5.
    /// </summary>
    void StockReturnEditor(JObject invoice, Action back) {
      RequirePermission("stockReturn"); var lines = new JArray();
      var db = register; var original = Body(invoice);
      // Sums the totals of every return already posted against this invoice.
      Func<long> alreadyCredited = () => StockActivity(invoice).Where(row => (string)row["kind"] == "stockReturn").Sum(row => (long)Body(row)["total"]);
      // With invoice support the credit is capped at what remains: lines worth 40000 on a 100000
      // invoice with 70000 already credited give min(40000, 30000) = 30000, and an over-credited
      // invoice gives 0, never a negative amount.
      Func<long,long> eligible = credited => { var total = lines.Sum(line => StockLineTotal(line)); return stockInvoicesSupported ? Math.Min(total, Math.Max(0, (long)original["total"]-credited)) : total; };
      var card = Card(T("stockReturnTitle")); card.Children.Add(Sub(() => (string)original["partyName"] + " · " + (string)original["reference"]));
      var list = new ListBox(); list.MinHeight = 150; list.Height = 150; A(list, T("sourceLine"));
      var summary = Status(Rm(0));
      Action show = delegate { list.ItemsSource = lines.Select(l => (string)l["name"] + "   × " + ((decimal)(long)l["qty"] / 1000).ToString("0.###") + "   ·   " + Rm(StockLineTotal(l))).ToList(); summary.Text = Rm(eligible(alreadyCredited())); };
      card.Children.Add(list); card.Children.Add(summary);
      var choices = new ComboBox(){Style=(Style)FindResource("DeskSelect"),MaxDropDownHeight=320}; A(choices, T("sourceLine")); foreach (var line in original["lines"]) choices.Items.Add((string)line["name"]); if (choices.Items.Count > 0) choices.SelectedIndex = 0;
      var quantity = Field("qty", "1", 130); card.Children.Add(choices); card.Children.Add(quantity);
      card.Children.Add(Button("addPortalLine", delegate {
        // No source line chosen, or 100 lines already added, is rejected.
        if (choices.SelectedIndex < 0 || lines.Count >= 100) throw new PortalError("invalid_lines");
        // The source line is deep-cloned so setting its quantity leaves the invoice untouched;
        // sourceLine records its index in the original lines.
        var line = (JObject)original["lines"][choices.SelectedIndex].DeepClone(); line["qty"] = Units(quantity.Text, 1000, 1, 99999999); line["sourceLine"] = choices.SelectedIndex; lines.Add(line); quantity.Text = "1"; show();
      }));
      // The list shows lines in the same order as the array, so the selected index removes the
      // matching line.
      card.Children.Add(Button("removeLine", delegate { if (list.SelectedIndex >= 0) { lines.RemoveAt(list.SelectedIndex); show(); } }));
      var note = Field("note", "", 260); card.Children.Add(note);
      card.Children.Add(Button("postReturn", delegate {
        // The permission is checked again at posting time, not only when the editor opened.
        RequirePermission("stockReturn");
        // Posting is refused if the register was swapped since the editor opened or the invoice
        // has since been voided.
        if (!ReferenceEquals(db, register) || StockVoid(CurrentStockInvoice(invoice))) throw new PortalError("invoiceLocked");
        // Recomputed now so returns posted elsewhere after the editor opened shrink the allowed
        // credit.
        long total = eligible(alreadyCredited());
        if (lines.Count == 0 || total > MaximumCountedCash) throw new PortalError("invalid_lines");
        var credited = StockActivity(invoice).Where(row => (string)row["kind"] == "stockReturn").SelectMany(row => (IEnumerable<JToken>)Body(row)["lines"]).ToLookup(StockCostIdentity);
        // The worker may only return this invoice's own rows, up to their remaining quantities.
        var sourceByCost = original["lines"].ToLookup(StockCostIdentity);
        // Requested quantities are pooled per cost identity and compared with what is still
        // returnable: 5 units sold (5000) with 2 already returned (2000) allows 3000, so a request
        // for 3500 is rejected.
        foreach (var group in lines.GroupBy(StockCostIdentity)) if (group.Sum(l => (long)l["qty"]) > sourceByCost[group.Key].Sum(l => (long)l["qty"]) - credited[group.Key].Sum(l => (long)l["qty"])) throw new PortalError("invalid_lines");
        // The stored total is the capped amount from eligible, which can be less than the sum of
        // the lines.
        var output = new JObject{["party"]=original["party"],["partyName"]=original["partyName"],["invoice"]=Id(invoice),["method"]=original["method"],["lines"]=lines,["total"]=total,["note"]=note.Text.Trim()};
        if (stockInvoicesSupported) output["actualCredit"] = true;
        var result = db.Save("stockReturn", output);
        // After the receipt, back leads to the invoice details, which in turn keeps the list's
        // refresh action.
        Receipt(result, delegate { StockInvoiceDetails(invoice, back); }, "back");
      }));
      card.Children.Add(Secondary("back", back));
      Main.Children.Add(card);
    }

    /// <summary>
    /// Every call rebuilds the whole list screen; the parameters restore search, page, date range
    /// and both status choices.
    /// </summary>
    void StockInvoices(string term,int offset=0,DateTime?first=null,DateTime?last=null,string state="invoiceAll",string paid="invoiceAll",bool initial=true) {
      var db=register;
      var rows=db.Records("stockInvoice");
      // Groups all stock activity by invoice id, so an invoice with any payment or return has
      // entries here.
      var activity=rows.SelectMany(row=>StockActivity(row).Select(item=>new KeyValuePair<string,JObject>(Id(row),item))).ToLookup(pair=>pair.Key,pair=>pair.Value);
      var totals=new Dictionary<string,StockTotals>(StringComparer.Ordinal);
      Main.Children.Clear();
      var card=Card(T("invoiceTitle"));
      if(!stockInvoicesSupported) card.Children.Add(Status(T("registerCached")+" "+T("invoiceSaved")));
      var fields=new WrapPanel();
      // Sets the shared formColumn field, so controls added next go into the newest column.
      Action<double> addColumn=width=>{ var column=new StackPanel(){Width=width,Margin=new Thickness(0,0,10,6)}; fields.Children.Add(column); formColumn=column; };
      var start=Cash(T("stockBalanceFrom")); if(first!=null)start.SelectedDate=first;
      var end=Cash(T("stockBalanceTo")); if(last!=null)end.SelectedDate=last;
      start.Visibility=Visibility.Visible; end.Visibility=Visibility.Visible;
      addColumn(158); formColumn.Children.Add(start); addColumn(158); formColumn.Children.Add(end); card.Children.Add(fields);
      var statusRow=new Grid(){Margin=new Thickness(0,12,0,0)}; statusRow.ColumnDefinitions.Add(new ColumnDefinition()); statusRow.ColumnDefinitions.Add(new ColumnDefinition());
      var record=Choice("stockInvoiceState",("invoiceAll",T("invoiceAll")),("inactiveRecord",T("inactiveRecord")),("customerActive",T("customerActive"))); record.Margin=new Thickness(0,0,6,0); SetChoice(record,state);
      var payment=Choice("stockPaymentState",("invoiceAll",T("invoiceAll")),("stockPartPaid",T("stockPartPaid")),("stockPaid",T("stockPaid")),("stockUnpaid",T("stockUnpaid"))); payment.Margin=new Thickness(6,0,0,0); SetChoice(payment,paid);
      Grid.SetColumn(record,0); Grid.SetColumn(payment,1); statusRow.Children.Add(record); statusRow.Children.Add(payment); card.Children.Add(statusRow);
      Func<JObject,StockTotals> totalOf=delegate(JObject row) {
        var id=Id(row); StockTotals total;
        // Totals are computed lazily once per invoice id and reused by cells, action visibility,
        // filters and the summary.
        if(!totals.TryGetValue(id,out total))totals.Add(id,total=new StockTotals(row,activity[id]));
        return total;
      };
      // Snapshots the current search, page, dates and choices when called, returning an action
      // that rebuilds the list with them, so a sub-screen returns to the list as it was when
      // opened.
      Func<Action> refreshList=delegate {
        var search=inventoryList.Search; var page=inventoryList.Offset; var since=start.SelectedDate; var until=end.SelectedDate; var stateKey=ChoiceKey(record); var paidKey=ChoiceKey(payment);
        return delegate { StockInvoices(search,page,since,until,stateKey,paidKey,true); };
      };
      // The refresh runs only if, after the sync, the window is still open, the register and list
      // are unchanged and statusKey is null; otherwise the user has moved on.
      var view=new InventoryList(T("stockInvoiceTitle"),true,() => Screen(delegate { StockInvoices("",0,null,null,"invoiceAll","invoiceAll",true); }),() => RunAction(async delegate { var list=inventoryList; var refresh=refreshList(); await SyncRegister(); if (!closed&&ReferenceEquals(db,register)&&ReferenceEquals(list,inventoryList)&&statusKey==null) refresh(); }),row=>{
        // A missing reference falls back to the record id.
        var body=Body(row); var line=new List<string> {(string)body["reference"]??Id(row), (string)body["partyName"]??"", StockDate(row,"invoiceDate").ToString("d",DisplayCulture)};
        line.AddRange(totalOf(row).Amounts()); line.Add(StockVoid(row)?"—":T(totalOf(row).Status)); line.Add(T(StockVoid(row)?"inactiveRecord":"customerActive")); line.Add(Id(row));
        return new InventoryList.Row(row,line.ToArray());
      });
      inventoryList=view; view.Search=term; view.Offset=offset;
      view.AddAction("editInvoice",row=>RunAction(() => Screen(delegate { StockInvoiceEditor(row,refreshList()); })));
      view.AddAction("voidInvoice",row=>RunAction(() => Screen(delegate { ToggleStockInvoice(row,refreshList()); })));
      view.AddAction("stockReactivate",row=>RunAction(() => Screen(delegate { ToggleStockInvoice(row,refreshList()); })));
      view.AddAction("stockAddPayment",row=>RunAction(() => Screen(delegate { PayInvoice(row,refreshList()); })));
      view.AddAction("stockReturn",row=>RunAction(() => Screen(delegate { StockReturnEditor(row,refreshList()); })));
      view.ActionVisible=(key,row)=>{
        switch(key){
          // Editing and voiding need an active invoice with no activity; reactivating needs a void
          // one with no activity; adding a payment needs an amount due; any other action,
          // including returns, needs only an active invoice.
          case "editInvoice": case "voidInvoice": return !StockVoid(row)&&!activity.Contains(Id(row));
          case "stockReactivate": return StockVoid(row)&&!activity.Contains(Id(row));
          case "stockAddPayment": return !StockVoid(row)&&totalOf(row).Due>0;
          default: return !StockVoid(row);
        }
      };
      view.Filter=row=>{
        var date=StockDate(row,"invoiceDate");
        // Comparing with a null bound yields false, so an empty date picker filters nothing on
        // that side.
        if(date<start.SelectedDate||date>end.SelectedDate)return false;
        var stateKey=ChoiceKey(record); var paidKey=ChoiceKey(payment);
        // "inactiveRecord" keeps only void invoices and "customerActive" only active ones.
        if(stateKey!="invoiceAll"&&StockVoid(row)!=(stateKey=="inactiveRecord"))return false;
        if(paidKey=="invoiceAll")return true;
        if(StockVoid(row))return false;
        // Void invoices never match a payment filter; "stockUnpaid" matches anything with an
        // amount due, part-paid included, while the other keys must equal the status.
        return paidKey=="stockUnpaid"?totalOf(row).Due>0:paidKey==totalOf(row).Status;
      };
      // A null row opens the editor for a new invoice.
      view.Open=row=>RunAction(() => Screen(delegate { var refresh=refreshList(); if(row==null)StockInvoiceEditor(null,refresh); else StockInvoiceDetails(row,refresh); }));
      view.AddColumns(row=>StockDate(row,"invoiceDate"));
      view.AddFilter("searchField_invoiceReference","invoiceReference",T("searchField_invoiceReference"),T("allOption"),rows);
      view.AddFilter("partyName",StockPartyName,T("customer"),T("allCustomers"),rows);
      view.AddFilter("searchField_referenceUser","user",T("searchField_referenceUser"),T("allOption"),rows);
      view.AddFilter("assignedUserID",Str,T("assignedUser"),T("allWorkers"),rows);
      // The footer shows the amount due summed over the rows that pass the filters.
      view.Summary=delegate(System.Collections.Generic.IEnumerable<InventoryList.Row> matching){return T("stockOutstanding")+" · "+Rm(matching.Sum(row=>totalOf(row.Record).Due));};view.AddSearchFilters();
      start.SelectedDateChanged+=delegate { view.RefreshFilters(); };
      end.SelectedDateChanged+=delegate { view.RefreshFilters(); };
      record.SelectionChanged+=delegate { view.RefreshFilters(); };
      payment.SelectionChanged+=delegate { view.RefreshFilters(); };
      // Filters are applied once before the list is shown so the restored state takes effect
      // immediately.
      view.RefreshFilters();card.Children.Add(view.Root);
      card.Children.Add(Button(T("stockAll"),() => Screen(delegate { StockBook(refreshList()); })));
      card.Children.Add(Button(T("stockBalanceLookup"),() => Screen(delegate { StockBalanceLookup(refreshList()); })));
      AddPurchaseAction(card);
      AddSearchNavigation(card,delegate { Config(); },delegate { Invoice(); });
      Main.Children.Add(card);
    }

    async Task ReceiptOutput(SalesReceipt document) {
      var dialog=new DeskDialog(this,T("receiptOutputTitle"));
      // Adds a muted heading and a select to the dialog form; each item carries its key in Tag and
      // its translated label as content.
      ComboBox Select(string label,params (string,string)[] options) {
        var heading=DeskParts.Text(13,true,"DeskMuted");
        heading.Text=T(label);
        heading.Margin=new Thickness(0,12,0,6);
        dialog.Form.Children.Add(heading);
        var select=new ComboBox(){Style=(Style)dialog.FindResource("DeskSelect")};
        AutomationProperties.SetName(select,T(label));
        foreach(var option in options)select.Items.Add(new ComboBoxItem(){Tag=option.Item1,Content=T(option.Item2)});
        dialog.Form.Children.Add(select);
        return select;
      }
      var statement=Select("receiptStatement",("receipt","receiptSingle"),("months","receiptMonths"));
      var monthPanel=new StackPanel(){Visibility=Visibility.Collapsed};
      dialog.Form.Children.Add(monthPanel);
      statement.SelectionChanged+=delegate { monthPanel.Visibility=ChoiceKey(statement)=="months"?Visibility.Visible:Visibility.Collapsed; };
      var output=Select("receiptOutput",("pdf","invoicePdf"),("a4","printA4"),("58","print58"));
      // The accept button is labelled with the chosen output.
      string AcceptText() { return T(ChoiceKey(output)=="pdf"?"invoicePdf":ChoiceKey(output)=="a4"?"printA4":"print58"); }
      output.SelectionChanged+=delegate { dialog.Accept.Content=AcceptText(); };
      // Set after the handlers are attached so they run once and give the accept button its first
      // label.
      statement.SelectedIndex=0; output.SelectedIndex=0;
      if(dialog.ShowDialog()!=true)return;
      // Any output other than PDF prints directly, A4 when the key is "a4" and the 58 layout
      // otherwise.
      if(ChoiceKey(output)!="pdf"){SalesReceiptLayout.Print(new[]{document},ChoiceKey(output)=="a4");return;}
      var file=new SaveFileDialog(){Filter="PDF|*.pdf",DefaultExt=".pdf"};
      if(file.ShowDialog(this)!=true)return;
      // The PDF is written on a worker thread so the window stays responsive while the file is
      // built.
      await Task.Run(() => SalesReceiptLayout.SavePdf(new[]{document},file.FileName));
    }
  }
}
