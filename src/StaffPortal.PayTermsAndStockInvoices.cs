/*
 * Builds back-office forms for employee pay terms and job offers, and the stock-invoice pages that
 * create, edit, return, list, void, reactivate and pay supplier invoices. Each screen opens with
 * DeskPage and SettingsCard, then points the shared formColumn at a panel before each Input,
 * Caption or choice call to choose where that field goes. Saves go through Request or RegisterStorage.Save,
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
    /// Unit costs are kept at this scale per ringgit: price holds whole cents and costRemainder
    /// the rest in millionths of a cent, so price/100 + costRemainder/CostScale is the cost.
    /// </summary>
    internal const int CostScale=100000000;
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
// Picking a product fills the unit cost from its catalog cost (missing counts as 0) only when the
// box is empty; the null check covers the callback firing before the unitCost box exists.
var product=SearchCatalog("product",products,"",true,row => {if(unitCost!=null&&unitCost.Text.Trim().Length==0)unitCost.Text=AmountText(((long?)Body(row)["cost"]).GetValueOrDefault());});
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
var summary=Caption(()=>"",true);if(!stockInvoicesSupported)Caption(()=>T("stockServerUpgrade"),false);

// Recomputed on every call, so the total always reflects the current lines.
long total()=>lines.Sum(line=>StockLineTotal(line));
// The debt method pays 0 up front. With invoice support the paid box is read within 0..max;
// without it a non-debt invoice is paid in full.
long paidAmount(long max)=>ChoiceKey(method)=="debt"?0:stockInvoicesSupported?Units(paid.Text.Trim(),100,0,max):max;
bool fullyPaid(){try{return paidAmount(total())==total();}catch(PortalError){return false;}}
// Rebuilds the grid (quantities in thousandths) and summary. Paid is editable only with stockPay,
// invoice support and a non-debt method. Autofill sets 0 for debt and the full total on reset or
// without support; typing in paid only refreshes the summary.
void refresh(bool autofill=false,bool reset=false){view.ItemsSource=lines.Select(line=>new[]{(string)line["name"],(string)line["barcode"]??"—",((decimal)(long)line["qty"]/1000m).ToString("0.###"),StockUnitCost(line),AmountText(StockLineTotal(line))}).ToList();bool debt=ChoiceKey(method)=="debt";paid.IsEnabled=CanOperate("stockPay")&&stockInvoicesSupported&&!debt;if(autofill&&CanOperate("stockPay")){if(debt)paid.Text=AmountText(0);else if(reset||!stockInvoicesSupported)paid.Text=AmountText(total());}string due;try{long p=paidAmount(total());due=T("stockPaid")+": "+AmountText(p)+"\n"+T("stockOutstanding")+": "+AmountText(total()-p);}catch(PortalError){due=T("invalid_amount");}summary.Text=T("itemCount")+": "+lines.Count+"\n"+T("amount")+": "+AmountText(total())+"\n"+due;}

formColumn=null;formColumn=actions;
// Requires a picked product and at most 100 lines. Quantity is kept in thousandths. A blank cost
// takes the catalog cost; a typed one is read at CostScale (or in cents without invoice support).
// Price keeps whole cents and costRemainder the rest. Up to two parent links are followed to the
// base product, multiplying packSize into factor, and the running total is capped at
// MaximumCountedCash. A fully paid invoice stays fully paid when lines change.
Nav("addItem",()=>{JObject catalogProduct=product.Value;if(catalogProduct==null||lines.Count>=100)throw new PortalError("invalid_lines");bool fullPayment=fullyPaid();JObject value=Body(catalogProduct);long qty=Units(quantity.Text,1000,1,99999999);long cost=string.IsNullOrWhiteSpace(unitCost.Text)?((long?)value["cost"]).GetValueOrDefault()*1000000:stockInvoicesSupported?Units(unitCost.Text,CostScale,0,99999999999999):Units(unitCost.Text,100,0,99999999)*1000000;
JObject baseProduct=catalogProduct;long factor=1;JArray packVersions=new JArray();for(int level=0;level<2&&!string.IsNullOrEmpty((string)Body(baseProduct)["parent"]);level++){factor=checked(factor*((long?)Body(baseProduct)["packSize"]).GetValueOrDefault(1));string parent=(string)Body(baseProduct)["parent"];baseProduct=products.FirstOrDefault(row=>Id(row)==parent)??throw new PortalError("missing_reference");packVersions.Add(baseProduct["id"]);}
// Name, barcode and book details are copied into the line, so later catalog changes do not alter
// it; the inputs are reset for the next item.
JObject line=new JObject{["product"]=Id(catalogProduct),["version"]=catalogProduct["id"],["name"]=RecordName(catalogProduct),["barcode"]=value["barcode"],["qty"]=qty,["price"]=cost/1000000,["book"]=value["book"]??"generalBook",["kgUnit"]=value["kgUnit"]??1000,["saleUnit"]=value["saleUnit"]??"unit",["baseProduct"]=Id(baseProduct),["factor"]=factor,["packVersions"]=packVersions};if(cost%1000000!=0)line["costRemainder"]=cost%1000000;if(total()+StockLineTotal(line)>MaximumCountedCash)throw new PortalError("invalid_amount");
lines.Add(line);quantity.Text="1";unitCost.Text="";refresh(true,fullPayment);view.SelectedIndex=lines.Count-1;},true);
Nav("removeItem",()=>{if(view.SelectedIndex<0||view.SelectedIndex>=lines.Count)throw new PortalError("no_data");bool fullPayment=fullyPaid();lines.RemoveAt(view.SelectedIndex);refresh(true,fullPayment);},false);
formColumn=null;
// Method changes pass true so refresh can reset a debt payment to zero; typing in paid only
// refreshes the summary.
paid.TextChanged+=(sender,change)=>refresh();method.SelectionChanged+=(sender,change)=>refresh(true,true);
refresh();
Nav("stockSave",()=>{
// Refused when the register changed since the editor opened or the right was lost, and for void
// invoices or invoices with activity.
if(!ReferenceEquals(db,register)||!CanOperate(source==null?"stockAdd":"stockEdit"))throw new PortalError("role_required");if(source!=null&&(StockVoid(CurrentStockInvoice(source))||HasStockActivity(source)))throw new PortalError("invoiceLocked");
JObject selectedSupplier=supplier.Value;if(selectedSupplier==null||string.IsNullOrWhiteSpace(reference.Text))throw new PortalError("invalid");if(invoiceDate.SelectedDate==null||receivedDate.SelectedDate==null)throw new PortalError("invalid_date");if(lines.Count==0)throw new PortalError("invalid_lines");
long gross=total();long initialPaid=paidAmount(gross);string initialMethod=ChoiceKey(method);
// Starts from a clone of the old body so fields not handled here are carried over. Dates are
// written as invariant yyyy-MM-dd so StockDate can parse them back exactly.
JObject body=(JObject)old.DeepClone();body["party"]=Id(selectedSupplier);body["partyName"]=RecordName(selectedSupplier);body["reference"]=reference.Text.Trim();body["invoiceDate"]=invoiceDate.SelectedDate.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);body["receivedDate"]=receivedDate.SelectedDate.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);body["note"]=note.Text.Trim();body["lines"]=lines;body["total"]=gross;body["voided"]=false;
// Any shortfall turns the method into debt; the chosen method survives as initialMethod when part
// was paid.
body["method"]=initialPaid<gross?"debt":initialMethod;body.Remove("initialPaid");body.Remove("initialMethod");if(initialPaid>0&&initialPaid<gross){body["initialPaid"]=initialPaid;body["initialMethod"]=initialMethod;}
// Without stockPay the initial payment, and when something was paid its method and supplier, must
// stay as before.
if(!CanOperate("stockPay")){long oldPaid=source==null?0:InitialStockPaid(source);if(initialPaid!=oldPaid||(initialPaid>0&&(initialMethod!=((string)old["initialMethod"]??(string)old["method"])||Id(selectedSupplier)!=(string)old["party"])))throw new PortalError("role_required");}
// New invoices are saved as "stockIn", edits as a new version of the source; the saved invoice's
// details follow.
JObject invoice=db.Save("stockIn",body,source,null);StockInvoiceDetails(invoice,back);},true);
    }

    /// <summary>
    /// Records a return of items from one invoice, limited to quantities not already returned.
    /// </summary>
    private void StockReturnEditor(JObject invoice,System.Action back){

// Lines come from the freshly loaded stored invoice, while the void check and back navigation use
// the invoice that was passed in.
RequirePermission("stockReturn");JObject original=Body(CurrentStockInvoice(invoice));if(StockVoid(invoice)){throw new PortalError("invoiceLocked");}JArray lines=new JArray();RegisterStorage db=register;DeskPage("stockReturn",()=>StockInvoiceDetails(invoice,back));
// Sums the totals of every return already posted against this invoice. With invoice support the
// credit is capped at what remains of the invoice total, never below 0.
long alreadyCredited()=>StockActivity(invoice).Where(row=>(string)row["kind"]=="stockReturn").Sum(row=>(long)Body(row)["total"]);
long eligible(long credited){long sum=lines.Sum(line=>StockLineTotal(line));return stockInvoicesSupported?Math.Min(sum,Math.Max(0,(long)original["total"]-credited)):sum;}
// The choice index is the position in original["lines"], which addItem uses to find the source
// line.
StackPanel card=SettingsCard(null,null);formColumn=card;Caption(()=>T("sourceLine"),true);Caption(()=>(string)original["partyName"]+" · "+(string)original["reference"],false);ComboBox choices=new ComboBox{MinHeight=32};foreach(JToken row in original["lines"])choices.Items.Add((string)row["name"]+"  ·  RM "+StockUnitCost(row));choices.SelectedIndex=0;FormFields.Children.Add(choices);TextBox quantity=Input("quantity","1");ListBox list=new ListBox{MinHeight=60,MaxHeight=200};FormFields.Children.Add(list);
var summary=Caption(()=>"",true);
void refresh(){list.Items.Clear();foreach(JToken row in lines)list.Items.Add(row["name"]+"  ·  "+T("quantity")+" "+((decimal)(long)row["qty"]/1000m).ToString("0.###")+"  ·  RM "+StockUnitCost(row));summary.Text=T("amount")+": "+AmountText(eligible(alreadyCredited()));}
// Quantity left to return is the invoiced quantity minus earlier returns and minus lines already
// queued here, matched by product, price and remainder, all in thousandths. Payment records have no
// line array, so OfType skips them. Example: invoiced 10, returned 3, queued 4 leaves 3, so asking
// for 4 fails.
Nav("addItem",()=>{JToken source=choices.SelectedIndex<0?null:original["lines"]?.ElementAtOrDefault(choices.SelectedIndex);if(source==null||lines.Count>=100)throw new PortalError("invalid_lines");long count=Units(quantity.Text,1000,1,99999999);var identity=StockCostIdentity(source);long returned=StockActivity(invoice).Select(row=>Body(row)["lines"]).OfType<JArray>().SelectMany(row=>row).Where(row=>StockCostIdentity(row).Equals(identity)).Sum(row=>(long)row["qty"]);long existing=lines.Where(row=>StockCostIdentity(row).Equals(identity)).Sum(row=>(long)row["qty"]);long available=(long)source["qty"]-returned-existing;if(count>available)throw new PortalError("invalid_lines");
// The source line is cloned, so its book details stay with the return; sourceLine keeps its index.
JObject line=(JObject)source.DeepClone();line["qty"]=count;line["sourceLine"]=choices.SelectedIndex;lines.Add(line);quantity.Text="1";refresh();},false);
Nav("removeItem",()=>{if(list.SelectedIndex<0||list.SelectedIndex>=lines.Count)throw new PortalError("no_data");lines.RemoveAt(list.SelectedIndex);refresh();},false);
    TextBox note=Input("customerPaymentNote","");note.MaxLength=400;formColumn=null;refresh();
// Checks again at posting time: the right, the same register and an invoice not voided since. The
// credit is recomputed so returns posted elsewhere shrink it, and requested quantities per cost
// identity may not exceed what the invoice still has. The stored total is the capped credit.
Nav("complete",()=>{RequirePermission("stockReturn");if(!ReferenceEquals(db,register)||StockVoid(CurrentStockInvoice(invoice)))throw new PortalError("invoiceLocked");long amount=eligible(alreadyCredited());if(lines.Count==0||amount>MaximumCountedCash)throw new PortalError("invalid_lines");
var credited=StockActivity(invoice).Where(row=>(string)row["kind"]=="stockReturn").SelectMany(row=>Body(row)["lines"]).ToLookup(StockCostIdentity);var sourceByCost=original["lines"].ToLookup(StockCostIdentity);foreach(var group in lines.GroupBy(StockCostIdentity))if(group.Sum(row=>(long)row["qty"])>sourceByCost[group.Key].Sum(row=>(long)row["qty"])-credited[group.Key].Sum(row=>(long)row["qty"]))throw new PortalError("invalid_lines");
JObject output=new JObject{["party"]=original["party"],["partyName"]=original["partyName"],["invoice"]=Id(invoice),["method"]=original["method"],["lines"]=(JArray)lines.DeepClone(),["total"]=amount,["note"]=note.Text.Trim()};if(stockInvoicesSupported)output["actualCredit"]=true;
JObject result=db.Save("stockReturn",output);Receipt(result,()=>StockInvoiceDetails(invoice,back),"back");},true);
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
    private void StockInvoices(string search="",int offset=0,DateTime?from=null,DateTime?to=null,string recordStatus="invoiceAll",string paymentStatus="invoiceAll",bool savedFilters=false){RequirePermission("stockView");RequirePermission("stockView");DeskPage("stockIn",Dashboard);Action reopen=()=>StockInvoices(search,offset,from,to,recordStatus,paymentStatus,true);Card.MaxWidth=1460;RegisterStorage db=register;DateTime today=CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;if(!savedFilters){from=today.AddDays(-30);to=today;}StackPanel panel=SettingsCard(null,null);WrapPanel fields=new WrapPanel();panel.Children.Add(fields);
    void column(double width){StackPanel cell=new StackPanel{Width=width};fields.Children.Add(cell);formColumn=cell;}
    column(142);var start=CustomerHistoryDate("invoiceFrom",from);column(142);var end=CustomerHistoryDate("invoiceTo",to);column(126);var recordPicker=CatalogChoice("stockRecordStatus",recordStatus,new[]{"invoiceAll","customerActive","inactiveRecord"});column(126);var paymentPicker=CatalogChoice("stockPaymentStatus",paymentStatus,new[]{"invoiceAll","stockPaid","stockUnpaid","stockPartial"});
    recordPicker.MinHeight=paymentPicker.MinHeight=37;end.MinHeight=start.MinHeight=37;
    // Groups returns and payments by invoice once per page build. figures takes the amounts from
    // StockTotals (the records' total fields); due never goes below 0. Status is paid when
    // nothing is due, even if nothing was paid, then unpaid when paid is 0, otherwise partial.
    // Example: gross 10000, returned 2000, paid 3000 gives due 5000, partial.
    var activity=db.Records("stockReturn","supplierPayment").ToLookup(row=>(string)Body(row)["invoice"]);
    (long gross,long returned,long paid,long due,string payment,string state) figures(JObject invoice){var totals=new StockTotals(invoice,activity[Id(invoice)]);return(totals.Gross,totals.Returned,totals.Paid,totals.Due,totals.Status,StockVoid(invoice)?"inactiveRecord":"customerActive");}
    // Serves both filters: a status matches if it equals either the record state or the payment
    // status.
    bool statusMatches(string status,JObject invoice){var value=figures(invoice);return status=="invoiceAll"||value.state==status||value.payment==status;}
    WrapPanel finish=new WrapPanel{VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(0,0,0,6)};fields.Children.Add(finish);
    // The stock book needs both dates, end not before start, and a span of at most 92 days; the
    // dates are captured when clicked and passed with the record filter.
    SettingsAction(finish,"invoiceClearFilters",()=>{StockInvoices();return Task.CompletedTask;},false,false);if(CanOperate("stockBookView"))SettingsAction(finish,"stockBook",()=>{DateTime? first=start.SelectedDate,last=end.SelectedDate;if(first==null||last==null||last<first||(last.Value-first.Value).TotalDays>92)throw new PortalError("invalid");return Screen(()=>StockBook(reopen,first,last));},false,false);SettingsAction(finish,"stockBalanceLookup",()=>Screen(()=>StockBalanceLookup(reopen)),false,false);formColumn=null;
    // Actions are added only when permission allows. Void and reactivate go through
    // ToggleStockInvoice, which confirms and flips the voided flag. Reactivate also needs
    // stockInvoicesSupported. Add payment opens PayInvoice for the current due.
    var routes=new Dictionary<string,Func<JObject,Task>>();if(CanOperate("stockEdit")){routes["editInvoice"]=row=>RunAction(()=>Screen(()=>StockInvoiceEditor((JObject)row.DeepClone(),reopen)));routes["voidInvoice"]=invoice=>RunAction(()=>Screen(()=>ToggleStockInvoice(invoice,reopen)));if(stockInvoicesSupported)routes["stockReactivate"]=invoice=>RunAction(()=>Screen(()=>ToggleStockInvoice(invoice,reopen)));}if(CanOperate("stockPay"))routes["stockAddPayment"]=invoice=>RunAction(()=>Screen(()=>PayInvoice(invoice,reopen)));
// Rows are sorted by invoice date, then record time, newest first, and cells follow the header
// order. Search also matches the dd-MM-yyyy date, raw id and buyerId. The date filter includes
// both ends. Totals cover the filtered rows. A date change keeps the other stored date and returns
// to offset 0.
if(CanOperate("stockReturn"))routes["stockReturn"]=invoice=>RunAction(()=>Screen(()=>StockReturnEditor((JObject)CurrentStockInvoice(invoice).DeepClone(),reopen)));var list=db.Records("stockIn").OrderByDescending(row=>StockDate(row)).ThenByDescending(CustomerLedger.Time).Select(invoice=>{var value=figures(invoice);string[] cells={(string)Body(invoice)["reference"],(string)Body(invoice)["partyName"],(string)Body(invoice)["invoiceDate"]??CustomerLedger.Time(invoice).ToString("g",DisplayCulture),AmountText(value.gross),AmountText(value.returned),AmountText(value.gross-value.returned),AmountText(value.paid),AmountText(value.due),T(value.payment),T(value.state),Id(invoice)};return new InventoryList.Row(invoice,cells);}).ToList();inventoryList=new InventoryList(T,new[]{"supplierRef","supplier","invoiceDate","stockGross","stockReturned","stockNet","stockPaid","stockDueColumn","stockPaymentStatus","stockRecordStatus","entityId"},list,"stockAddInvoice","stockView","stockIn",CanOperate("stockAdd"),invoice=>RunAction(()=>Screen(()=>{if(invoice==null)StockInvoiceEditor(null,reopen);else StockInvoiceDetails(invoice,reopen);})),()=>RunAction(async()=>{var shown=inventoryList;await SyncRegister();if(!closed&&ReferenceEquals(db,register)&&ReferenceEquals(shown,inventoryList)&&statusKey==null)StockInvoices(shown.Search,shown.Offset,from,to,recordStatus,paymentStatus,true);}),10,search,offset,"stockInvoiceSearch",(row,term)=>row.Cells.Any(value=>TextMatches(value,term))||TextMatches(StockDate(row.Record).ToString("dd-MM-yyyy",CultureInfo.InvariantCulture),term)||TextMatches((string)row.Record["id"],term)||TextMatches((string)Body(row.Record)["buyerId"],term),null,null,null,routes,null,"stockInvoiceEmpty",invoice=>{DateTime date=StockDate(invoice);return(from==null||date>=from.Value.Date)&&(to==null||date<=to.Value.Date)&&statusMatches(recordStatus,invoice)&&statusMatches(paymentStatus,invoice);},rows=>{var values=rows.Select(row=>figures(row.Record)).ToList();return T("stockGross")+": "+AmountText(values.Sum(value=>value.gross))+"\n"+T("stockReturned")+": "+AmountText(values.Sum(value=>value.returned))+"\n"+T("stockNet")+": "+AmountText(values.Sum(value=>value.gross-value.returned))+"\n"+T("stockPaid")+": "+AmountText(values.Sum(value=>value.paid))+"\n"+T("stockOutstanding")+": "+AmountText(values.Sum(value=>value.due));},(key,invoice)=>{switch(key){case "editInvoice":case "voidInvoice":return !StockVoid(invoice)&&!activity.Contains(Id(invoice));case "stockReactivate":return StockVoid(invoice)&&!activity.Contains(Id(invoice));case "stockAddPayment":return !StockVoid(invoice)&&figures(invoice).due>0;default:return !StockVoid(invoice);}});start.SelectedDateChanged+=(sender,change)=>StockInvoices(search,0,start.SelectedDate,to,recordStatus,paymentStatus,true);end.SelectedDateChanged+=(sender,change)=>StockInvoices(search,0,from,end.SelectedDate,recordStatus,paymentStatus,true);recordPicker.SelectionChanged+=(sender,change)=>StockInvoices(search,0,from,to,(recordPicker.SelectedItem as ComboBoxItem)?.Tag as string??recordStatus,paymentStatus,true);paymentPicker.SelectionChanged+=(sender,change)=>StockInvoices(search,0,from,to,recordStatus,(paymentPicker.SelectedItem as ComboBoxItem)?.Tag as string??paymentStatus,true);inventoryList.FitTableToViewport(Scroll);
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
