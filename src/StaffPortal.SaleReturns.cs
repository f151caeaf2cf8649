/*
 * Staff desk screens for sale returns: a searchable receipt picker, a per-receipt or all-receipt
 * return list, a return request form and a return detail page. ReturnBalance totals what earlier
 * returns have already used up on a receipt, ReturnAmount prices a new return against that
 * balance, and the form and detail pages save saleReturn versions through SaveInvoiceOperation. A
 * return from the CEO role is saved as approved; returns from other roles are saved as requested and
 * wait for approval. Every page checks the invoiceReturn operation first, and an action that changes
 * state syncs and goes back to the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
    public partial class StaffPortal {
        /// <summary>
        /// Shows a modal picker over the enabled records and returns true only when a row is
        /// confirmed. A confirmed walk-in row gives true with selected set to null, so callers must
        /// tell that apart from a real record.
        /// </summary>
        bool PickSalesRecord(List<JObject> records,string title,string hint,string icon,string current,bool allowWalkIn,Func<JObject,string> label,Func<JObject,string,bool> matches,Func<JObject,string,bool> exact,out JObject selected,Func<JObject,string> detail=null,bool selectFirst=true,Func<JObject,string> rowValue=null,string valueHeading=null){
 var dialog=new DeskDialog(this,darkPalette,T(title),T(hint),icon,T("cancel"),detail==null?520d:920d);
 var search=new TextBox{Margin=new Thickness(0,12,0,6)};AutomationProperties.SetName(search,T(title));
 var results=new ListBox{Height=200};
 // Rows with detail are taller, so the list grows with the window: with no ActualHeight yet it
 // uses 720 - 255 = 465, and the result is clamped to 160..470.
 if(detail!=null){results.Height=Math.Min(470,Math.Max(160,(ActualHeight>0?ActualHeight:720)-255));ScrollViewer.SetHorizontalScrollBarVisibility(results,ScrollBarVisibility.Disabled);}
 results.SetResourceReference(Control.BackgroundProperty,"DeskRaised");results.SetResourceReference(Control.BorderBrushProperty,"DeskStroke");results.SetResourceReference(Control.ForegroundProperty,"DeskInk");
 // Overrides the system selection brushes locally so that a selected row keeps the desk palette
 // even when the list loses focus.
 foreach(var key in new[]{SystemColors.HighlightBrushKey,SystemColors.InactiveSelectionHighlightBrushKey})results.Resources[key]=dialog.FindResource("DeskPrimary");
 foreach(var key in new[]{SystemColors.HighlightTextBrushKey,SystemColors.InactiveSelectionHighlightTextBrushKey})results.Resources[key]=dialog.FindResource("DeskInk");
 // Disabled rows are dropped once, before any search. A missing "enabled" value casts to null, so
 // the row stays in the list.
 var available=records.Where(row=>(bool?)Body(row)["enabled"]!=false).OrderBy(RecordName).ToList();
 var empty=DeskParts.Text(13,false,"DeskMuted");
 dialog.Form.Children.Add(search);
 if(valueHeading!=null){var heading=DeskParts.Text(13,true,"DeskMuted");heading.Text=valueHeading;heading.HorizontalAlignment=HorizontalAlignment.Right;heading.Margin=new Thickness(12,2,22,0);dialog.Form.Children.Add(heading);}
 dialog.Form.Children.Add(results);dialog.Form.Children.Add(empty);
 void refresh(){results.Items.Clear();
  var query=search.Text.Trim();var matched=available.Where(row=>string.IsNullOrEmpty(query)||matches(row,query)).ToList();
  // The empty-list message is chosen in order: no records at all, then no match for the query,
  // then none.
  empty.Text=available.Count==0?T("salesRecordsEmpty"):matched.Count==0?T("noResults"):null;
  // The walk-in row is added before any match and ignores the query, but only when at least one
  // record exists. It starts selected when no current id was passed.
  if(allowWalkIn&&available.Count>0){var item=new ListBoxItem{Content=T("walkInCustomer"),Tag=null,IsSelected=current==null};results.Items.Add(item);if(current==null)results.SelectedItem=item;}
  // With a detail function, each newline-separated line becomes its own Run; only the first line
  // (the label) is semibold.
  foreach(var row in matched){object content=label(row);if(detail!=null){var parts=DeskParts.Text(14,false,"DeskInk");parts.TextWrapping=TextWrapping.Wrap;foreach(var line in (label(row)+"\n"+detail(row)).Split('\n')){if(parts.Inlines.Count>0)parts.Inlines.Add(new LineBreak());parts.Inlines.Add(new Run(line){FontWeight=parts.Inlines.Count==0?FontWeights.SemiBold:FontWeights.Normal});}content=parts;}
   // The tooltip shows rowValue, and the row whose Id equals current is preselected.
   var item=new ListBoxItem{Content=content,MinHeight=42,Tag=row,IsSelected=current==Id(row)};if(rowValue!=null)item.ToolTip=rowValue(row);results.Items.Add(item);if(current==Id(row))results.SelectedItem=item;}
  // With selectFirst, the top row is taken when nothing matched current. Each refresh clears any
  // earlier validation error.
  if(selectFirst&&results.SelectedItem==null&&results.Items.Count>0)results.SelectedIndex=0;}
 search.TextChanged+=(sender,e)=>refresh();
 // Up and Down in the search box move the list selection without leaving the box, clamped to the
 // first and last row. From no selection, both keys land on row 0.
 search.PreviewKeyDown+=(sender,e)=>{if(e.Key==Key.Down||e.Key==Key.Up){results.Focus();results.SelectedIndex=Math.Max(0,Math.Min(results.Items.Count-1,results.SelectedIndex+(e.Key==Key.Down?1:-1)));e.Handled=true;}};
 // Enter anywhere in the dialog runs the same command as the Select button, which in turn runs the
 // validation check below.
 dialog.PreviewKeyDown+=(sender,e)=>{if(e.Key==Key.Enter){dialog.Accept.Command?.Execute(dialog.Accept.CommandParameter);e.Handled=true;}};
 // Validation passes for any selected row, because a row's tag is either null (walk-in) or a
 // record. When nothing is selected, it shows the same empty or no-match message that refresh
 // uses.
 dialog.FocusOnOpen(search,false);dialog.SetConfirmation(T("select"),false,()=>{if(results.SelectedItem is ListBoxItem hit)return hit.Tag==null||hit.Tag is JObject;empty.Text=available.Count==0?T("salesRecordsEmpty"):T("noResults");return false;});dialog.Accept.IsDefault=true;
 results.MouseDoubleClick+=(sender,e)=>{if(results.SelectedItem is ListBoxItem)dialog.Accept.Command?.Execute(dialog.Accept.CommandParameter);};
 // The list is filled before the dialog opens, so the initial selection exists at first paint.
 refresh();bool confirmed=ShowDeskDialog(dialog)&&results.SelectedItem is ListBoxItem;selected=confirmed?((ListBoxItem)results.SelectedItem).Tag as JObject:null;return confirmed;}
        /// <summary>
        /// Only approved returns and returns awaiting cancellation count against the receipt.
        /// Requested, rejected and cancelled returns leave its quantities free.
        /// </summary>
        static bool ReturnConsumesQuantity(JObject body)=>(string)body["state"]=="approved"||(string)body["state"]=="cancelRequested";
        static string ReturnResolutionKey(string resolution)=>resolution=="exchange"?"saleReturnExchange":resolution=="cash"?"saleReturnCash":"saleReturnTransfer";
        /// <summary>
        /// Cancellation states map to their own text keys; every other state is used directly as
        /// its key.
        /// </summary>
        static string ReturnStatusKey(string state)=>state=="cancelRequested"?"saleReturnCancelRequested":state=="cancelled"?"saleReturnCancelled":state;
        /// <summary>
        /// With a null receipt, every return record is listed; otherwise only the returns whose
        /// body names that receipt.
        /// </summary>
        List<JObject> ReturnRows(RegisterStorage source,string receipt=null)=>source.Records("saleReturn").Where(row=>receipt==null||(string)Body(row)["receipt"]==receipt).ToList();
        (long[] Quantity,long Amount,bool Exchange) ReturnBalance(RegisterStorage source,SalesInvoiceRecord invoice){
 // Walks every return on the invoice and builds three values: the quantity used per invoice line
 // (indexed like invoice.Items), the refund total already taken, and whether any consuming return
 // was an exchange.
 var used=new long[invoice.Items.Count];long amount=0;bool exchange=false;
 foreach(var row in ReturnRows(source,invoice.Id)){var body=Body(row);
  // A cancellation still pending sync keeps the balance of its previous version.
  if((string)body["state"]=="cancelled"&&source.SyncState((string)row["id"])=="saleSyncPending"&&source.RecordVersion("saleReturn",(string)row["previous"])is JObject prior)body=Body(prior);
  if(!ReturnConsumesQuantity(body))continue;exchange|=(string)body["resolution"]=="exchange";amount+=(long)body["total"];
  // A line index outside the invoice's item range is skipped rather than counted.
  foreach(JToken item in (JArray)body["items"]){int line=(int)item["line"];if(line>=0&&line<used.Length)used[line]+=(long)item["qty"];}}
 return (used,amount,exchange);}
        /// <summary>
        /// Prices one new return against the balance from ReturnBalance. Each item's line must be a
        /// valid index into invoice.Items.
        /// </summary>
        static long ReturnAmount(SalesInvoiceRecord invoice,JArray items,(long[] Quantity,long Amount,bool Exchange) available,string resolution){
 // Exchanges never refund money.
 if(resolution=="exchange")return 0;
 // Works on a copy so that the caller's balance stays untouched while several items on the same
 // line build up.
 var before=(long[])available.Quantity.Clone();long gross=0;
 foreach(JToken item in items){int line=(int)item["line"];long price=(long)invoice.Items[line]["price"];long priorQty=before[line];long newQty=(long)item["qty"];
  // Round the running line total once, then take the increment.
  gross+=((priorQty+newQty)*price+500)/1000-(priorQty*price+500)/1000;before[line]+=newQty;}
 // The refund is capped at what the invoice still has unrefunded. When there was no earlier
 // exchange and this return brings every line to its full sold quantity, it takes the whole
 // remainder, so rounding leaves nothing behind.
 long cap=Math.Max(0,invoice.Total-available.Amount);return !available.Exchange&&invoice.Items.Select(line=>(long)line["qty"]).SequenceEqual(before)?cap:Math.Min(gross,cap);}
        /// <summary>
        /// Lists returns for one receipt, or for all receipts when receipt is null. The filter text
        /// is carried into rebuilt pages so that the search survives navigation.
        /// </summary>
        void SaleReturns(JObject receipt,Action back,string filter=""){
 if(!CanOperate("invoiceReturn"))throw new PortalError("role_required");
 DeskPage("saleReturns",back);var source=register;
 // When returns aren't supported, the page shows only a notice and no list or actions.
 if(!saleReturnsSupported){Caption(()=>T("saleReturnApiRequired")).TextWrapping=TextWrapping.Wrap;return;}
 var card=SettingsCard();var actions=new WrapPanel();
 // A receipt context adds its summary and a request button, which is disabled on voided receipts.
 // After a request, the editor's back action rebuilds this list.
 if(receipt!=null){var invoice=new SalesInvoiceRecord(receipt);Caption(()=>{var lines=new List<string>{T("receiptNumber")+" · "+invoice.Number,F("receiptCountLine",invoice.Items.Count(),Rm(invoice.Total))};if(invoice.Date!=null)lines.Add(invoice.Date.Value.ToString("F",DisplayCulture));return string.Join(Environment.NewLine,lines);},true);SettingsAction(actions,"requestReturn",()=>{SaleReturnEditor(receipt,()=>SaleReturns(receipt,back));return Task.CompletedTask;},true).IsEnabled=!invoice.Voided;}
 var search=Input("filterList",filter);card.Children.Add(actions);
 var table=StockTable(card,new[]{"receiptNumber","invoiceDate","saleReturnResolution","saleReturnRefund","saleReturnStatus"},Enumerable.Empty<string[]>());
 table.Margin=new Thickness(0,9,0,0);table.MaxHeight=450;table.SelectionMode=DataGridSelectionMode.Single;var rows=new Dictionary<string[],JObject>();var empty=Caption(()=>T("saleReturnNoRecords"));
 // The selected table row is an array of cell strings, so the rows map leads back from it to its
 // return record.
 var open=SettingsAction(actions,"saleReturnView",()=>{if(table.SelectedItem is string[] selected&&rows.TryGetValue(selected,out var row))SaleReturnDetails(row,()=>SaleReturns(receipt,back,search.Text));return Task.CompletedTask;},false);
 SettingsAction(actions,"refresh",()=>{SaleReturns(receipt,back,search.Text);return Task.CompletedTask;},false);
 search.TextChanged+=(sender,e)=>Refresh();
 // View is enabled only while a known row is selected.
 table.SelectionChanged+=(sender,e)=>open.IsEnabled=table.SelectedItem is string[]id&&rows.ContainsKey(id);
 // The receipt number comes from the sale version that the return refers to, so it shows the
 // reference as it was at that version. When that version is missing, DisplayNumber gets a null
 // reference plus the receipt id.
 void Refresh(){var query=search.Text.Trim();rows.Clear();foreach(var row in ReturnRows(source,receipt==null?null:Id(receipt))){JObject body=Body(row),sales=source.RecordVersion("sale",(string)body["receiptVersion"]);var sync=source.SyncState((string)row["id"]);string receiptNo=SalesInvoiceRecord.DisplayNumber((string)sales?["body"]?["reference"],(string)body["receipt"]),resolution=(string)body["resolution"],status=ReturnStatusKey((string)body["state"]);
  // The query matches any displayed cell, the raw receipt id or the reason, ignoring case under the
  // current culture. Exchanges show
  // "-" for the refund, and a sync state, when present, is appended to the status.
  string[] cells={receiptNo,(sales==null?CustomerLedger.Time(row):CustomerLedger.Time(sales)).ToString("yyyy-MM-dd HH:mm"),T(ReturnResolutionKey(resolution)),resolution=="exchange"?"-":Rm((long)body["total"]),T(status)+(sync==null?"":" · "+T(sync))};if((query==""||cells.Concat(new[]{(string)body["receipt"],(string)body["reason"]}).Any(cell=>cell?.IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0))&&!rows.ContainsKey(cells))rows.Add(cells,row);}
  // The first row is selected after each rebuild so that View is ready to use.
  table.ItemsSource=rows.Keys.ToList();if(table.Items.Count>0)table.SelectedIndex=0;empty.Visibility=rows.Count==0?Visibility.Visible:Visibility.Collapsed;}
 Refresh();formColumn=null;
 // Local records show at once; a sync then runs in the background and redraws the rows only if the
 // window, the register and this page are unchanged.
 _=SyncRefresh();async Task SyncRefresh(){await SyncRegister();if(!closed&&source==register&&Fields.Children.Contains(card.Parent as UIElement))Refresh();}}
        /// <summary>
        /// Return request form for one receipt. The CEO role approves in the same step; other roles
        /// create a request.
        /// </summary>
        void SaleReturnEditor(JObject receipt,Action back){
 if(!CanOperate("invoiceReturn")||!saleReturnsSupported)throw new PortalError("role_required");var source=register;
 // Works from the register's current copy of the sale, not the passed object, and refuses sales
 // that are missing or voided.
 var current=source.Records("sale").FirstOrDefault(row=>Equals(row["id"],receipt["id"]));if(current==null||StockVoid(current))throw new PortalError("invoiceLocked");
 // initial is captured once for the labels and the live preview; submission recomputes the
 // balance.
 var invoice=new SalesInvoiceRecord(current);var initial=ReturnBalance(source,invoice);bool ceo=registerRole=="CEO";
 DeskPage("requestReturn",back);var card=SettingsCard();
 Caption(()=>{var lines=new List<string>{T("receiptNumber")+" · "+invoice.Number,F("receiptCountLine",invoice.Items.Count(),Rm(invoice.Total))};if(invoice.Date!=null)lines.Add(invoice.Date.Value.ToString("F",DisplayCulture));return string.Join(Environment.NewLine,lines);},true);Caption(()=>T("chooseReturnItems")).TextWrapping=TextWrapping.Wrap;
 var inputs=new Dictionary<int,TextBox>();
 // Every line shows its remaining quantity (sold minus consumed, never below 0), but only lines
 // with some left get an input, keyed by line index.
 // Weighed lines start at their full remaining weight, counted lines at 1.
 for(int index=0;index<invoice.Items.Count;index++){var line=invoice.Items[index];long remaining=Math.Max(0,(long)line["qty"]-initial.Quantity[index]);var label=Caption(()=>(string)line["name"]+" · "+F("saleReturnAvailable",SaleAmounts.QuantityText(new JObject{["qty"]=remaining,["saleUnit"]=line["saleUnit"]},DisplayCulture)),true);label.TextWrapping=TextWrapping.Wrap;if(remaining==0)continue;var box=new TextBox{Text=SaleAmounts.IsWeighed(line)?((decimal)remaining/1000m).ToString("0.###",DisplayCulture):"1",MaxLength=16,MaxWidth=200,HorizontalAlignment=HorizontalAlignment.Left,MinWidth=126};AutomationProperties.SetName(box,T("quantity")+" · "+(string)line["name"]);card.Children.Add(box);inputs.Add(index,box);}
 var outcome=SettingsCard("saleReturnResolution");var choice=new ComboBox{MinHeight=36};AutomationProperties.SetName(choice,T("saleReturnResolution"));foreach(string value in new[]{"exchange","cash","transfer"})choice.Items.Add(new ComboBoxItem{Tag=value,Content=T(ReturnResolutionKey(value))});outcome.Children.Add(choice);
 var reason=Input("reason","");reason.MaxLength=400;var preview=Caption(()=>string.Empty,true);preview.TextWrapping=TextWrapping.Wrap;var actions=new WrapPanel();outcome.Children.Add(actions);
 foreach(var box in inputs.Values)box.TextChanged+=(sender,e)=>ReturnPreview();
 choice.SelectionChanged+=(sender,e)=>ReturnPreview();
 void ReturnPreview(){
  preview.Text=string.Empty;if(!(choice.SelectedItem is ComboBoxItem selectedItem))return;
  // Nothing is shown until a resolution is picked. A quantity that cannot be read or exceeds the
  // balance shows its error text instead.
  try{var resolution=(string)selectedItem.Tag;var items=ReturnLines(initial.Quantity);if(items.Count>0)preview.Text=ReturnOutcome(resolution,ReturnAmount(invoice,items,initial,resolution))+Environment.NewLine+T("saleReturnAwaitApproval");}catch(PortalError error){preview.Text=T(error.Message);}}
 var approve=SettingsAction(actions,ceo?"saleReturnApprove":"requestReturn",async()=>{
  // The save is refused if the window closed or the register or role changed since the editor
  // opened.
  if(closed||source!=register||ceo!=(registerRole=="CEO"))throw new PortalError("record_conflict");
  var resolution=choice.SelectedItem is ComboBoxItem value?(string)value.Tag:null;var why=reason.Text.Trim();
  if(resolution==null)throw new PortalError("saleReturnChooseResolution");
  if(why.Length==0)throw new PortalError("invalid_reason");
  // The receipt is read again: it must still be the version the editor opened and not be voided.
  var live=source.Records("sale").FirstOrDefault(row=>Id(row)==invoice.Id);
  if(live==null||(string)live["id"]!=(string)current["id"]||StockVoid(live))throw new PortalError("record_conflict");
  // A refund on a debt receipt needs its customer and nothing left unpaid on the receipt; an
  // exchange skips this check.
  if(resolution!="exchange"&&invoice.Method=="debt"){var customer=source.Records("customer").FirstOrDefault(row=>Id(row)==(string)Body(current)["party"]);if(customer==null||CustomerAccount(customer).Remaining(current)>0)throw new PortalError("returnUnpaidDebt");}
  // The balance is recomputed here, so returns saved since the page opened are counted and a
  // quantity beyond what is left throws returnQuantityChanged.
  var used=ReturnBalance(source,invoice);var items=ReturnLines(used.Quantity);if(items.Count==0)throw new PortalError("invalid_lines");
  long total=ReturnAmount(invoice,items,used,resolution);
  // The CEO confirms the amount and the return is stored as approved; anyone else's is stored as
  // requested.
  if(ceo&&!ConfirmReturnApproval(resolution,total))return;
  var body=new JObject{["receipt"]=invoice.Id,["receiptVersion"]=(string)current["id"],["items"]=items,["owner"]=source.User,["reason"]=why,["resolution"]=resolution,["total"]=total,["state"]=ceo?"approved":"requested"};
  await SaveInvoiceOperation("saleReturn",body,null,back);},true);
 // With no line left to return, submission is disabled and the hint is shown.
 approve.IsEnabled=inputs.Count>0;if(inputs.Count==0)Caption(()=>T("saleReturnNoQuantity"));
 formColumn=null;
 // Turns the inputs into return lines against a given balance. An empty box counts as zero, and
 // lines with zero are left out.
 JArray ReturnLines(long[] used){
  var lines=new JArray();
  foreach(var input in inputs){
   var line=invoice.Items[input.Key];var text=input.Value.Text.Trim();long remaining=(long)line["qty"]-used[input.Key];
   long requested=text.Length==0?0:Units(text,1000,0,(long)line["qty"]);
   if(requested>remaining)throw new PortalError("returnQuantityChanged");
   // Unit-sold lines must be whole units, so 1500 thousandths is refused and 2000 passes.
   if((string)line["saleUnit"]=="unit"&&requested%1000!=0)throw new PortalError("saleWholeUnits");
   if(requested>0)lines.Add(new JObject{["line"]=input.Key,["qty"]=requested});}
  return lines;}}
        string ReturnOutcome(string resolution,long amount)=>T(ReturnResolutionKey(resolution))+(resolution=="exchange"?"":" · "+Rm(amount));
 /// <summary>
 /// Asks the CEO role to confirm the outcome and refund; returns whether they accepted.
 /// </summary>
 bool ConfirmReturnApproval(string resolution,long amount){
  var dialog=new DeskDialog(this,darkPalette,T("saleReturnApprove"),ReturnOutcome(resolution,amount)+Environment.NewLine+T("saleReturnAwaitApproval"),"saleHistory",T("cancel"),520d);
  dialog.SetConfirmation(T("approveLoan"),false,null);return ShowDeskDialog(dialog);}
        /// <summary>
        /// Detail page for one return, with the actions that its state and the viewer's role allow,
        /// followed by its version history.
        /// </summary>
        void SaleReturnDetails(JObject record,Action back){
 if(!CanOperate("invoiceReturn")||!saleReturnsSupported)throw new PortalError("role_required");
 DeskPage("saleReturn",back);var source=register;var body=Body(record);var sales=source.RecordVersion("sale",(string)body["receiptVersion"]);string receiptNo=SalesInvoiceRecord.DisplayNumber((string)sales?["body"]?["reference"],(string)body["receipt"]);
 // While the record's sync is pending, every state-changing action is hidden.
 string resolution=(string)body["resolution"],state=(string)body["state"];bool pending=source.SyncState((string)record["id"])=="saleSyncPending",ceo=registerRole=="CEO";
 var card=SettingsCard();var detail=new SaleReturnDetail{portal=this,source=source,record=record,body=body,ceo=ceo,resolution=resolution,back=back,card=card};Caption(()=>T("saleReturn")+" · "+receiptNo,true);Caption(()=>T(ReturnResolutionKey(resolution))+(resolution=="exchange"?"":" · "+Rm((long)body["total"])));Caption(()=>T(ReturnStatusKey(state)));Caption(()=>T("reason")+" · "+(string)body["reason"]+Environment.NewLine+CustomerLedger.Time(record).ToString("F",DisplayCulture)).TextWrapping=TextWrapping.Wrap;
 if(body["cancelReason"]!=null)Caption(()=>detail.CancelReasonCaption(body)).TextWrapping=TextWrapping.Wrap;
 if(pending||state=="requested")Caption(()=>T(pending?"pendingRecord":"saleReturnAwaitApproval")).TextWrapping=TextWrapping.Wrap;
 var sold=sales?["body"]?["lines"] as JArray;
 // Return items name a line of the sold receipt version, which gives their name and unit.
 StockTable(card,new[]{"productName","quantity"},((JArray)body["items"]).Select(item=>{int line=(int)item["line"];var purchased=sold!=null&&line>=0&&line<sold.Count?sold[line]:null;return new[]{(string)purchased?["name"]??(line+1).ToString(DisplayCulture),SaleAmounts.QuantityText(new JObject{["qty"]=item["qty"],["saleUnit"]=purchased?["saleUnit"]},DisplayCulture)};})).Margin=new Thickness(0,10,0,0);
 var actions=new WrapPanel();card.Children.Add(actions);
 SettingsAction(actions,"refresh",detail.RefreshDetails,false);
 // A requested return can be approved or rejected by the CEO role. Each action saves a new version
 // of the return through SaleReturnDetail, syncs, and goes back to the list.
 if(!pending&&ceo&&state=="requested"){SettingsAction(actions,"saleReturnApprove",detail.ApproveReturn,true);SettingsAction(actions,"rejectLoan",detail.RejectReturn,false);}
 // From approved, the CEO role cancels directly; other roles can only ask for cancellation.
 if(!pending&&state=="approved")SettingsAction(actions,ceo?"saleReturnCancel":"saleReturnRequestCancel",detail.CancelReturn,false);
 // For a pending cancellation, approval moves the return to cancelled. Rejection puts it back to
 // approved.
 if(!pending&&ceo&&state=="cancelRequested"){SettingsAction(actions,"saleReturnApproveCancel",detail.AcceptReturnCancel,true);SettingsAction(actions,"rejectLoan",detail.RejectReturnCancel,false);}
 // History compares each version with the one before it: approved after cancelRequested reads as a
 // rejected cancellation, and the cancel reason is shown on requests and on cancellations made
 // directly from approved.
 SettingsCard("history");string earlierState=null;foreach(var version in source.SaleReturnVersions(Id(record))){var step=Body(version);string current=(string)step["state"];var key=earlierState=="cancelRequested"&&current=="approved"?"saleReturnCancellationRejected":ReturnStatusKey(current);Caption(()=>detail.VersionCaption(version,key)).TextWrapping=TextWrapping.Wrap;if(current=="cancelRequested"||earlierState=="approved"&&current=="cancelled")Caption(()=>detail.CancelReasonCaption(step)).TextWrapping=TextWrapping.Wrap;earlierState=current;}
 formColumn=null;
        }
        /// <summary>
        /// Opens the sale cart with no preset second argument.
        /// </summary>
        void SaleCart(bool wholesale) {
            OpenSaleCart(wholesale, null);
        }
    }
}
