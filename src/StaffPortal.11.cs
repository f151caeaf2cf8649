/*
 * Builds back-office forms for employee pay terms and job offers, and the stock-invoice pages that
 * create, edit, return, list, void, reactivate and pay supplier invoices. Each screen opens with
 * DeskPage and SettingsCard, then points the shared formColumn at a panel before each Input,
 * Caption or choice call to choose where that field goes. Saves go through Request or RecordWrite,
 * followed by a callback that rebuilds the next page. Stock amounts are kept as an integer price
 * plus a costRemainder for finer cost fractions. Returns and supplier payments are separate
 * records tied to an invoice by its "invoice" field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
public partial class StaffPortal : Window, System.Windows.Markup.IComponentConnector {
    /// <summary>
    /// One form with three modes: a job offer when invite is true, the caller's own payroll when a
    /// non-invite account has position "CEO", and otherwise editing another employee's terms.
    /// </summary>
    private void StaffTerms(JToken company,JToken account,JArray jobs,System.Action back,System.Func<Task> refresh,bool invite){
bool ownPayroll=!invite&&(string)account["position"]=="CEO";DeskPage(ownPayroll?"payrollOwnTerms":invite?"offer":"editEmployee",back);Card.MaxWidth=780;
// Preselects the job whose id equals the account's job_id; if nothing matches, no job is selected
// and saving a non-own-payroll form fails with job_required.
StackPanel card=SettingsCard(null,null);StaffIdentity(account);ComboBox jobPicker=new ComboBox{MinHeight=35};foreach(JToken job in jobs)jobPicker.Items.Add(new ComboBoxItem{Content=(string)job["title"],Tag=job});jobPicker.SelectedItem=jobPicker.Items.Cast<ComboBoxItem>().FirstOrDefault(item=>(string)((JToken)item.Tag)["id"]==(string)account["job_id"]);
// The position picker is only shown to non-own-payroll forms; it is still built because the save
// handler reads it in every mode.
if(!ownPayroll){Caption(()=>T("position"),false);card.Children.Add(jobPicker);if(jobs.Count==0){Caption(()=>T("jobsNeeded"),false);}}
// An offer starts with an empty salary and takes overtime from the company. An edit uses the
// account's overtime, falling back to the company rate only on own payroll, and finally to "0".
DeskFieldPair(card,out StackPanel left,out StackPanel right);formColumn=left;TextBox salary=Input("salary",invite?"":(string)account["monthly_salary"]??"0");formColumn=right;TextBox ot=Input("ot",(invite?(string)company["ot_hourly"]:(string)account["ot_hourly"]??(ownPayroll?(string)company["ot_hourly"]:null))??"0");
DeskFieldPair(card,out left,out right);formColumn=left;
// SelectedChoice returns a reader rather than a value, so the save handler sees the contribution
// choice made at click time.
Func<string> epf=SelectedChoice("kwsp",(string)account["kwsp"],new[]{"statutory_schedule","not_applicable"});formColumn=right;
Func<string> socso=SelectedChoice("perkeso",(string)account["perkeso"],new[]{"statutory_schedule","not_applicable"});
formColumn=card;
// A missing "enabled" value counts as enabled, because only an explicit 0 leaves the box unticked;
// the box is shown only when editing someone else.
CheckBox enabled=new CheckBox{IsChecked=(int?)account["enabled"]!=0,Margin=new Thickness(0,12,0,4)};if(!invite&&!ownPayroll){Bind(()=>enabled.Content=T("enabledStaff"));card.Children.Add(enabled);}
WrapPanel actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,10,0,0)};card.Children.Add(actions);
SettingsAction(actions,"cancel",()=>Screen(back),false,false);
// Validation happens inside the async action, so the thrown PortalError stops the save before any
// request is built.
SettingsAction(actions,invite?"send":"saveLocal",async()=>{JToken job=(jobPicker.SelectedItem as ComboBoxItem)?.Tag as JToken;if(!ownPayroll&&job==null)throw new PortalError("job_required");
    JObject body=new JObject{["company_id"]=company["id"],["monthly_salary"]=salary.Text.Trim(),["ot_hourly"]=ot.Text.Trim(),["kwsp"]=epf(),["perkeso"]=socso()};
    if(job!=null)body["job_id"]=(long)job["id"];if(ownPayroll)body["payroll_self"]=true;if(invite){
    // Offers require both contribution choices; if either reader returns null, the offer is
    // rejected as invalid.
    if(epf()==null||socso()==null)throw new PortalError("invalid");
    // Edits target the account's staff_acc_id; own payroll always sends enabled=true, whatever the
    // hidden checkbox holds.
    body["email"]=account["email"];}else{body["staff_id"]=account["staff_acc_id"];body["enabled"]=ownPayroll||enabled.IsChecked==true;}
// The invite endpoint is used for offers and employment for edits; refresh runs only after the
// request succeeds, and a failed offer email is reported without undoing the saved offer.
JObject result=await Request(invite?"invite":"employment",body);await refresh();if(invite&&(string)result["email_status"]=="failed")ShowStatus("invite_email_failed");},true,false);
// Clears the shared field target so later screens do not add fields into this card.
formColumn=null;
    }

    /// <summary>
    /// Creates a supplier invoice when source is null, otherwise edits the stored invoice that
    /// source refers to.
    /// </summary>
    private void StockInvoiceEditor(JObject source,System.Action back){

RequirePermission(source==null?"stockAdd":"stockEdit");
// An invoice that is void, or already has a return or supplier payment, cannot be edited, because
// changing its lines would break those records' figures.
if(source!=null&&(StockVoid(CurrentStockInvoice(source))||HasStockActivity(source))){throw new PortalError("invoiceLocked");}
// Lines are deep-cloned so adding or removing items never changes the source record before a save;
// "today" is the Malaysia-time date.
RegisterStorage db=register;JObject old=source==null?new JObject():Body(source);JArray lines=(JArray)old["lines"]?.DeepClone()??new JArray();DateTime today=CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
DeskPage(source==null?"newStockInvoice":"editInvoice",back);
StackPanel card=SettingsCard(null,null);formColumn=card;var supplier=SearchCatalog("supplier",db.Records("supplier"),(string)old["party"],false,null);TextBox reference=Input("supplierRef",(string)old["reference"]??"");reference.MaxLength=100;
// On edit, StockDate falls back to the record time when the stored date is missing or not
// yyyy-MM-dd.
DeskFieldPair(card,out StackPanel left,out StackPanel right);formColumn=left;DatePicker invoiceDate=StockDateInput("invoiceDate",source==null?today:StockDate(source));
formColumn=right;DatePicker receivedDate=StockDateInput("stockReceivedDate",source==null?today:StockDate(source,"receivedDate"));
formColumn=card;TextBox note=Input("customerPaymentNote",(string)old["note"]??"");note.MaxLength=400;
StackPanel itemCard=SettingsCard(null,null);formColumn=itemCard;TextBox unitCost=null;
var products=db.Records("product");
// Picking a product fills the unit cost from its buyCost only when the box is empty; the null
// check covers the callback firing before the unitCost box exists.
var product=SearchCatalog("product",products,"",true,row => {if(unitCost!=null&&unitCost.Text.Trim().Length==0)unitCost.Text=AmountText((long)Body(row)["buyCost"]);});
DeskFieldPair(itemCard,out left,out right);formColumn=left;TextBox quantity=Input("quantity","1");formColumn=right;unitCost=Input("unitCost","");formColumn=itemCard;
// Sorting is off so the grid's SelectedIndex always matches the position in lines that removeItem
// deletes.
DataGrid view=StockTable(itemCard,new[]{"product","barcode","quantity","unitCost","amount"},Enumerable.Empty<string[]>());view.CanUserSortColumns=false;
WrapPanel actions=new WrapPanel();itemCard.Children.Add(actions);

formColumn=actions;
StackPanel payment=SettingsCard(null,null);formColumn=payment;
// The method is preselected from initialMethod, then method, then debt; without stockPay
// permission it stays fixed.
DeskFieldPair(payment,out left,out right);formColumn=left;var method=CatalogChoice("paymentMethod",(string)old["initialMethod"]??(string)old["method"]??"debt",new[]{"debt","cash","qr","transfer"});
method.IsEnabled=CanOperate("stockPay");
// For edits the paid box starts from InitialStockPaid, which is the full total for non-debt
// methods.
formColumn=right;TextBox paid=Input("stockPaid",AmountText(source==null?0L:InitialStockPaid(source)));
formColumn=payment;
var summary=Caption(()=>"",true);if(!stockInvoicesSupported)Caption(()=>T("stockInvoicesRequireUpdate"),false);

// Recomputed on every call, so the total always reflects the current lines.
long total()=>lines.Sum(line=>StockLineTotal(line));
// Rebuilds the grid and summary. Any non-debt method overwrites paid with the full total and locks
// it; switching to debt resets paid to zero, while plain refreshes keep the typed amount.
void refresh(bool methodChanged){view.ItemsSource=lines.Select(line=>new[]{(string)line["name"],(string)line["barcode"]??"",(string)line["qty"],StockUnitCost(line),AmountText(StockLineTotal(line))}).ToList();bool debt=((method.SelectedItem as ComboBoxItem)?.Tag as string??"debt")=="debt";paid.IsEnabled=CanOperate("stockPay")&&debt;if(!debt)paid.Text=AmountText(total());else if(methodChanged)paid.Text=AmountText(0);summary.Text=T("selectedItems")+": "+lines.Count+"\n"+T("amount")+": "+AmountText(total());}

formColumn=null;formColumn=actions;
// Requires a picked product found in the catalog, allows each product only once per invoice, and
// needs a whole quantity of at least 1.
Nav("addItem",()=>{if(!(product.SelectedItem is ListBoxItem picked))throw new PortalError("no_data");JObject item=products.FirstOrDefault(row=>Id(row)==(string)picked.Tag);if(item==null)throw new PortalError("no_data");if(lines.Any(line=>(string)line["product"]==Id(item)))throw new PortalError("no_data");if(!int.TryParse(quantity.Text.Trim(),out int count)||count<1)throw new PortalError("invalid");
// A blank cost uses the product's buyCost in hundredths; a typed cost is parsed in the display
// culture and must not be negative.
string costText=unitCost.Text.Trim();decimal cost=((long?)Body(item)["buyCost"]??0)/100M;if(costText.Length>0&&(!decimal.TryParse(costText,NumberStyles.Number,DisplayCulture,out cost)||cost<0))throw new PortalError("invalid");
// Splits the cost into whole hundredths and a scaled leftover fraction: a cost of 12.345 gives
// price 1234 and a fraction of 0.5, multiplied by CostScale/100 and rounded.
long price=(long)decimal.Truncate(cost*100);long remainder=(long)decimal.Round((cost*100-price)*(CostScale/100));
// Name, barcode and unit are copied into the line, so later catalog changes do not alter it; the
// inputs are reset for the next item.
lines.Add(new JObject{["product"]=Id(item),["name"]=(string)Body(item)["name"],["barcode"]=(string)Body(item)["barcode"],["qty"]=count,["price"]=price,["costRemainder"]=remainder,["unit"]=(string)Body(item)["unit"]});quantity.Text="1";unitCost.Text="";refresh(false);},true);
Nav("removeItem",()=>{if(view.SelectedIndex<0||view.SelectedIndex>=lines.Count)throw new PortalError("no_data");lines.RemoveAt(view.SelectedIndex);refresh(false);},false);
formColumn=null;
// Method changes pass true so refresh can reset a debt payment to zero; typing in paid only
// refreshes the summary.
paid.TextChanged+=(sender,change)=>refresh(false);method.SelectionChanged+=(sender,change)=>refresh(true);
refresh(false);
Nav("stockSave",()=>{if(!(supplier.SelectedItem is ListBoxItem supplierRow))throw new PortalError("no_data");if(lines.Count==0)throw new PortalError("no_data");if(invoiceDate.SelectedDate==null||receivedDate.SelectedDate==null)throw new PortalError("invalid");
// Dates are written as invariant yyyy-MM-dd so StockDate can parse them back exactly; initialPaid
// goes through CustomerLedger.Money with NonnegInt.
JObject body=new JObject{["party"]=(string)supplierRow.Tag,["invoiceDate"]=invoiceDate.SelectedDate.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),["receivedDate"]=receivedDate.SelectedDate.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),["lines"]=lines,["reference"]=reference.Text.Trim(),["method"]=(method.SelectedItem as ComboBoxItem)?.Tag as string??"debt",["initialPaid"]=CustomerLedger.Money(paid.Text,NonnegInt),["note"]=note.Text.Trim(),["voided"]=false};
// New invoices are written to "stockIn", edits to the existing record id; the list page is
// reopened afterwards.
RecordWrite(source==null?"stockIn":Id(source),body,()=>StockInvoices());},true);
    }

    /// <summary>
    /// Records a return of items from one invoice, limited to quantities not already returned.
    /// </summary>
    private void StockReturnEditor(JObject invoice,System.Action back){

// Lines come from the freshly loaded stored invoice, while the void check and back navigation use
// the invoice that was passed in.
RequirePermission("stockReturn");JObject original=Body(CurrentStockInvoice(invoice));if(StockVoid(invoice)){throw new PortalError("invoiceLocked");}JArray lines=new JArray();DeskPage("stockReturn",()=>StockInvoiceDetail(invoice,StockDetailPage.Current,0,back));
// The choice index is the position in original["lines"], which addItem uses to find the source
// line.
StackPanel card=SettingsCard(null,null);formColumn=card;Caption(()=>T("stockReturnItem"),true);Caption(()=>T("none"),false);ComboBox choices=new ComboBox{MinHeight=32};foreach(JToken row in original["lines"])choices.Items.Add((string)row["name"]+"  ·  RM "+StockUnitCost(row));choices.SelectedIndex=0;FormFields.Children.Add(choices);TextBox quantity=Input("quantity","1");ListBox list=new ListBox{MinHeight=60,MaxHeight=200};FormFields.Children.Add(list);
var summary=Caption(()=>"",true);
long total()=>lines.Sum(row=>StockLineTotal(row));void refresh(){list.Items.Clear();foreach(JToken row in lines)list.Items.Add(row["name"]+"  ·  "+T("quantity")+" "+row["qty"]+"  ·  RM "+StockUnitCost(row));summary.Text=T("amount")+": "+AmountText(total());}
// Quantity left to return is the invoiced quantity minus earlier returns and minus lines already
// queued here, matched by product, price and remainder. Payment records have no line array, so
// OfType skips them. Example: invoiced 10, returned 3, queued 4 leaves 3, so asking for 4 fails.
Nav("addItem",()=>{JToken source=choices.SelectedIndex<0?null:original["lines"]?.ElementAtOrDefault(choices.SelectedIndex);if(source==null)throw new PortalError("no_data");if(!int.TryParse(quantity.Text.Trim(),out int count)||count<1)throw new PortalError("invalid");var identity=StockCostIdentity(source);int returned=StockActivity(invoice).Select(row=>Body(row)["lines"]).OfType<JArray>().SelectMany(row=>row).Where(row=>StockCostIdentity(row).Equals(identity)).Sum(row=>(int)row["qty"]);int existing=lines.Where(row=>StockCostIdentity(row).Equals(identity)).Sum(row=>(int)row["qty"]);int available=(int)source["qty"]-returned-existing;if(count>available)throw new PortalError("insufficient_stock");
lines.Add(new JObject{["product"]=(string)source["product"],["name"]=(string)source["name"],["qty"]=count,["price"]=(long)source["price"],["costRemainder"]=(long?)source["costRemainder"],["unit"]=(string)source["unit"]});quantity.Text="1";refresh();},false);
Nav("removeItem",()=>{if(list.SelectedIndex<0||list.SelectedIndex>=lines.Count)throw new PortalError("no_data");lines.RemoveAt(list.SelectedIndex);refresh();},false);
    TextBox note=Input("customerPaymentNote","");note.MaxLength=400;formColumn=null;refresh();
// Sends a copy of the lines with the computed amount and the invoice's version as
// expectedInvoiceVersion, tying the return to the invoice state it was built from.
Nav("complete",()=>{if(lines.Count==0)throw new PortalError("no_data");JArray copy=(JArray)lines.DeepClone();RecordWrite("stockReturn",new JObject{["invoice"]=Id(invoice),["lines"]=copy,["amount"]=total(),["method"]="invoice",["note"]=note.Text.Trim()},()=>StockProcurement(),expectedInvoiceVersion:(long?)invoice["version"]);},true);
    }

    /// <summary>
    /// The key that matches return lines to invoice lines; the same product bought at a different
    /// cost counts as a separate line, and a missing remainder counts as 0.
    /// </summary>
    private static (string,long,long) StockCostIdentity(JToken line)=>((string)line["product"],(long)line["price"],((long?)line["costRemainder"]).GetValueOrDefault());
    /// <summary>
    /// Only an explicit true marks an invoice void; a missing or null flag means active.
    /// </summary>
    private static bool StockVoid(JObject invoice)=>(bool?)Body(invoice)["voided"]==true;
    /// <summary>
    /// Reads the yyyy-MM-dd field named by key, and on failure uses the date of
    /// CustomerLedger.Time(row).
    /// </summary>
    private static DateTime StockDate(JObject row,string key="invoiceDate")=>DateTime.TryParseExact((string)Body(row)[key],"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime exact)?exact:CustomerLedger.Time(row).Date;
    /// <summary>
    /// Integer arithmetic: qty*remainder is divided by 1000000 and truncated before the sum, and
    /// adding 500 before dividing by 1000 rounds non-negative totals half up; for qty 3, price
    /// 1250, no remainder, the result is (3750+500)/1000 = 4.
    /// </summary>
    private static long StockLineTotal(JToken line)=>((long)line["qty"]*(long)line["price"]+(long)line["qty"]*((long?)line["costRemainder"]??0)/1000000+500)/1000;
    /// <summary>
    /// Rebuilds the unit cost as price/100 plus remainder/CostScale and shows 2 to 8 decimals in
    /// the current culture.
    /// </summary>
    private static string StockUnitCost(JToken line)=>(((decimal)(long)line["price"]/100M+((long?)line["costRemainder"]??0)/(decimal)CostScale)).ToString("0.00######",CultureInfo.CurrentCulture);
    /// <summary>
    /// Debt invoices count only initialPaid (0 if absent); any other method counts as paid in full
    /// at the invoice total.
    /// </summary>
    private static long InitialStockPaid(JObject invoice)=>(string)Body(invoice)["method"]=="debt"?(long?)Body(invoice)["initialPaid"]??0:(long)Body(invoice)["total"];
    /// <summary>
    /// Returns and supplier payments linked to this invoice, newest first.
    /// </summary>
    private System.Collections.Generic.List<JObject> StockActivity(JObject invoice)=>register.Records("stockReturn","supplierPayment").Where(row=>(string)Body(row)["invoice"]==Id(invoice)).OrderByDescending(CustomerLedger.Time).ToList();
    /// <summary>
    /// Reloads the stored stockIn record with the same Id and throws record_conflict if it is gone
    /// or its top-level id differs from the caller's copy.
    /// </summary>
    private JObject CurrentStockInvoice(JObject invoice){RequirePermission("stockView");JObject current=register?.Records("stockIn").FirstOrDefault(row=>Id(row)==Id(invoice));if(current==null||(string)current["id"]!=(string)invoice["id"])throw new PortalError("record_conflict");return current;}
    /// <summary>
    /// Rebuilds the whole list page on every filter change. Without savedFilters the date range
    /// resets to the last 30 days through today, whatever from and to were passed.
    /// </summary>
    private void StockInvoices(string search="",int offset=0,DateTime?from=null,DateTime?to=null,string recordStatus="invoiceAll",string paymentStatus="invoiceAll",bool savedFilters=false){RequirePermission("stockView");RequirePermission("stockView");DeskPage("stockIn",Dashboard);Card.MaxWidth=1460;RegisterStorage db=register;DateTime today=CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;if(!savedFilters){from=today.AddDays(-30);to=today;}StackPanel panel=SettingsCard(null,null);WrapPanel fields=new WrapPanel();panel.Children.Add(fields);
    void column(double width){StackPanel cell=new StackPanel{Width=width};fields.Children.Add(cell);formColumn=cell;}
    column(142);var start=CustomerHistoryDate("invoiceFrom",from);column(142);var end=CustomerHistoryDate("invoiceTo",to);column(126);var recordPicker=CatalogChoice("stockRecordStatus",recordStatus,new[]{"invoiceAll","customerActive","inactiveRecord"});column(126);var paymentPicker=CatalogChoice("stockPaymentStatus",paymentStatus,new[]{"invoiceAll","stockPaid","stockUnpaid","stockPartial"});
    recordPicker.MinHeight=paymentPicker.MinHeight=37;end.MinHeight=start.MinHeight=37;
    // Groups returns and payments by invoice once per page build. In figures, rows with a lines
    // array count as returned and others as paid; due never goes below 0. Status is paid when
    // nothing is due, even if nothing was paid, then unpaid when paid is 0, otherwise partial.
    // Example: gross 10000, returned 2000, paid 3000 gives due 5000, partial.
    var activity=db.Records("stockReturn","supplierPayment").ToLookup(row=>(string)Body(row)["invoice"]);
    (long gross,long returned,long paid,long due,string payment,string state) figures(JObject invoice){long gross=(long?)Body(invoice)["total"]??0,returned=0,paid=InitialStockPaid(invoice);foreach(JObject row in activity[Id(invoice)]){long amount=(long?)Body(row)["amount"]??0;if(Body(row)["lines"] is JArray)returned+=amount;else paid+=amount;}long due=Math.Max(0,gross-returned-paid);return(gross,returned,paid,due,due==0?"stockPaid":paid==0?"stockUnpaid":"stockPartial",StockVoid(invoice)?"inactiveRecord":"customerActive");}
    // Serves both filters: a status matches if it equals either the record state or the payment
    // status.
    bool statusMatches(string status,JObject invoice){var value=figures(invoice);return status=="invoiceAll"||value.state==status||value.payment==status;}
    WrapPanel finish=new WrapPanel{VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(0,0,0,6)};fields.Children.Add(finish);
    // The stock book needs both dates, end not before start, and a span of at most 92 days; the
    // dates are captured when clicked and passed with the record filter.
    SettingsAction(finish,"invoiceClearFilters",()=>{StockInvoices();return Task.CompletedTask;},false,false);if(CanOperate("stockBookView"))SettingsAction(finish,"stockBook",()=>{DateTime? first=start.SelectedDate,last=end.SelectedDate;if(first==null||last==null||last<first||(last.Value-first.Value).TotalDays>92)throw new PortalError("invalid");var start2=first.Value;var end2=last.Value;LedgerViewer("stockBook",()=>CustomerReport("stock",FormUri("stockBook","book","csv",start2,end2,"filter",recordStatus),0,new[]{"reference","invoiceDate","supplier","method","stockGross","stockReturned","stockNet","stockPaid","stockRemaining","stockPaymentStatus"}),start2,end2);return Task.CompletedTask;},false,false);SettingsAction(finish,"stockBalanceLookup",()=>{Main("stockBalanceLookup",finish);return Task.CompletedTask;},false,false);formColumn=null;
    // Actions are added only when permission allows. Void and reactivate rewrite the invoice's
    // stored fields with the voided flag changed, and their confirmation text depends on the
    // current flag. Reactivate also needs stockInvoicesSupported. Add payment records one cash
    // payment equal to the current due.
    var routes=new Dictionary<string,Func<JObject,Task>>();if(CanOperate("stockEdit")){routes["editInvoice"]=row=>OpenStaff(()=>StockInvoiceEditor((JObject)row.DeepClone(),()=>StockInvoices(search,offset,from,to,recordStatus,paymentStatus,true)),true);routes["voidInvoice"]=invoice=>ExecuteDeskAction(StockVoid(invoice)?T("stockVoided"):T("stockVoidConfirm"),()=>RecordWrite(Id(invoice),new JObject{["reference"]=(string)Body(invoice)["reference"],["invoiceDate"]=(string)Body(invoice)["invoiceDate"],["party"]=(string)Body(invoice)["party"],["lines"]=(JArray)Body(invoice)["lines"],["method"]=(string)Body(invoice)["method"],["initialPaid"]=Body(invoice)["initialPaid"]??Body(invoice)["total"],["note"]=(string)Body(invoice)["note"],["voided"]=true},()=>StockInvoices(search,offset,from,to,recordStatus,paymentStatus,true),expectedInvoiceVersion:(string)invoice["id"]!=(string)Body(invoice)["id"]?(long?)invoice["version"]:null),true);if(stockInvoicesSupported)routes["stockReactivate"]=invoice=>ExecuteDeskAction(StockVoid(invoice)?T("stockReactivateConfirm"):T("stockReactivationBlocked"),()=>RecordWrite(Id(invoice),new JObject{["reference"]=(string)Body(invoice)["reference"],["invoiceDate"]=(string)Body(invoice)["invoiceDate"],["party"]=(string)Body(invoice)["party"],["lines"]=(JArray)Body(invoice)["lines"],["method"]=(string)Body(invoice)["method"],["initialPaid"]=Body(invoice)["initialPaid"]??Body(invoice)["total"],["note"]=(string)Body(invoice)["note"],["voided"]=false,["stockRecordStatus"]="active"},()=>StockInvoices(search,offset,from,to,recordStatus,paymentStatus,true)),true);}if(CanOperate("stockPay"))routes["stockAddPayment"]=invoice=>ExecuteDeskAction(T("stockAddPayment"),()=>RecordWrite("supplierPayment",new JObject{["invoice"]=Id(invoice),["amount"]=figures(invoice).due,["method"]="cash"},()=>StockInvoices(search,offset,from,to,recordStatus,paymentStatus,true)),true);
// Rows are sorted by invoice date, then record time, newest first, and cells follow the header
// order. Search also matches the dd-MM-yyyy date, raw id and buyerId. The date filter includes
// both ends. Totals cover the filtered rows. A date change keeps the other stored date and returns
// to offset 0.
if(CanOperate("stockReturn"))routes["stockReturn"]=invoice=>OpenStaff(()=>StockReturnEditor((JObject)CurrentStockInvoice(invoice).DeepClone(),()=>StockInvoices(search,offset,from,to,recordStatus,paymentStatus,true)),true);var list=db.Records("stockIn").OrderByDescending(row=>StockDate(row)).ThenByDescending(CustomerLedger.Time).Select(invoice=>{var value=figures(invoice);string[] cells={(string)Body(invoice)["reference"],(string)Body(invoice)["party"],(string)Body(invoice)["invoiceDate"]??CustomerLedger.DateTimeText(CustomerLedger.Time(invoice)),AmountText(value.gross),AmountText(value.returned),AmountText(value.gross-value.returned),AmountText(value.paid),AmountText(value.due),T(value.payment),T(value.state),Id(invoice)};return new InventoryList.Row{Cells=cells,Record=invoice};}).ToList();inventoryList=new InventoryList(T,new[]{"supplierRef","supplier","invoiceDate","stockGross","stockReturned","stockNet","stockPaid","stockDueColumn","stockPaymentStatus","stockRecordStatus","entityId"},list,"stockAddInvoice","stockView","stockIn",CanOperate("stockAdd"),invoice=>OpenStaff(()=>StockInvoiceEditor((JObject)CurrentStockInvoice(invoice).DeepClone(),()=>StockInvoices(search,offset,from,to,recordStatus,paymentStatus,true)),true),()=>StockProcurement(),10,search,offset,"stockInvoiceSearch",(row,term)=>row.Cells.Any(value=>TextMatches(value,term))||TextMatches(StockDate(row.Record).ToString("dd-MM-yyyy",CultureInfo.InvariantCulture),term)||TextMatches((string)row.Record["id"],term)||TextMatches((string)Body(row.Record)["buyerId"],term),null,null,null,routes,null,"stockInvoiceEmpty",invoice=>{DateTime date=StockDate(invoice);return(from==null||date>=from.Value.Date)&&(to==null||date<=to.Value.Date)&&statusMatches(recordStatus,invoice)&&statusMatches(paymentStatus,invoice);},rows=>{var values=rows.Select(row=>figures(row.Record)).ToList();return T("stockGross")+": "+AmountText(values.Sum(value=>value.gross))+"\n"+T("stockReturned")+": "+AmountText(values.Sum(value=>value.returned))+"\n"+T("stockNet")+": "+AmountText(values.Sum(value=>value.gross-value.returned))+"\n"+T("stockPaid")+": "+AmountText(values.Sum(value=>value.paid))+"\n"+T("stockDue")+": "+AmountText(values.Sum(value=>value.due));},statusMatches);start.SelectedDateChanged+=(sender,change)=>StockInvoices(search,0,start.SelectedDate,to,recordStatus,paymentStatus,true);end.SelectedDateChanged+=(sender,change)=>StockInvoices(search,0,from,end.SelectedDate,recordStatus,paymentStatus,true);recordPicker.SelectionChanged+=(sender,change)=>StockInvoices(search,0,from,to,(recordPicker.SelectedItem as ComboBoxItem)?.Tag as string??recordStatus,paymentStatus,true);paymentPicker.SelectionChanged+=(sender,change)=>StockInvoices(search,0,from,to,recordStatus,(paymentPicker.SelectedItem as ComboBoxItem)?.Tag as string??paymentStatus,true);inventoryList.FitTableToViewport(Scroll);
Fields.Children.Add(inventoryList);}
    /// <summary>
    /// The picker uses the display culture's language, and its automation name matches its caption.
    /// </summary>
    private DatePicker StockDateInput(string key,DateTime value){Caption(()=>T(key),false);DatePicker date=new DatePicker{SelectedDate=value,MinHeight=36,Language=XmlLanguage.GetLanguage(DisplayCulture.IetfLanguageTag)};AutomationProperties.SetName(date,T(key));FormFields.Children.Add(date);return date;}
    /// <summary>
    /// Each column binds by index into the row's string array, so every row must list its values in
    /// the same order as columns.
    /// </summary>
    private DataGrid StockTable(Panel parent,string[] columns,System.Collections.Generic.IEnumerable<string[]> rows){DataGrid table=new DataGrid{IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,HeadersVisibility=DataGridHeadersVisibility.Column,MinHeight=65,MaxHeight=240};Style cell=new Style(typeof(TextBlock));cell.Setters.Add(new Setter(TextBlock.ForegroundProperty,new DynamicResourceExtension("DeskInk")));for(int index=0;index<columns.Length;index++)table.Columns.Add(new DataGridTextColumn{Header=T(columns[index]),Binding=new Binding("["+index+"]"),ElementStyle=cell,MinWidth=72,Width=new DataGridLength(1,DataGridLengthUnitType.Star)});table.ItemsSource=rows.ToList();parent.Children.Add(table);return table;}
}
}
