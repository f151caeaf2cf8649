/*
 * The transition-plan copies of SaleReturnEditor and SaleReturnDetails, moved unchanged out of
 * StaffPortal.SaleReturns.cs. Left out of the build: they send through SendStorage/ReturnPlan/PrepareTransition,
 * which nothing else in the program has; the built copies in StaffPortal.SaleReturns.cs save through
 * SaveInvoiceOperation (the editor's confirm step from StaffPortal.SaleReturns.Copies.cs, the detail actions of
 * SaleReturnDetail in StaffPortal.SaleReturnDetailAndPricing.cs).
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
 Caption(()=>{var lines=TextLines("receiptCountLine",invoice.Items.Count(),Rm(invoice.Total));if(invoice.Date!=null)lines.Add(invoice.Date.Value.ToString("U",Locale()));return string.Join(Environment.NewLine,lines);},true);Caption(()=>T("saleReturnSubtitle")).TextWrapping=TextWrapping.Wrap;
 var inputs=new Dictionary<int,TextBox>();
 // Every line shows its remaining quantity (sold minus consumed, never below 0), but only lines
 // with some left get an input, keyed by line index.
 for(int index=0;index<invoice.Items.Count;index++){var line=invoice.Items[index];long remaining=Math.Max(0,(long)line["qty"]-initial.Quantity[index]);var label=Caption(()=>string.Format(Strings["saleReturnRemaining"],line["name"],remaining),true);label.TextWrapping=TextWrapping.Wrap;if(remaining==0)continue;var box=new TextBox{Text="0",MaxLength=16,MaxWidth=200,HorizontalAlignment=HorizontalAlignment.Left,MinWidth=126};AutomationProperties.SetName(box,T("quantity")+" · "+(string)line["name"]);card.Children.Add(box);inputs.Add(index,box);}
 var outcome=SettingsCard("saleReturnResolution");var choice=new ComboBox{MinHeight=36};AutomationProperties.SetName(choice,T("saleReturnResolution"));foreach(string value in new[]{"exchange","cash","transfer"})choice.Items.Add(new ComboBoxItem{Tag=value,Content=T(ReturnResolutionKey(value))});outcome.Children.Add(choice);
 var reason=Input("reason","");reason.MaxLength=400;var preview=Caption(()=>string.Empty,true);preview.TextWrapping=TextWrapping.Wrap;var actions=new WrapPanel();outcome.Children.Add(actions);
 foreach(var box in inputs.Values)box.TextChanged+=(sender,e)=>ReturnPreview();
 choice.SelectionChanged+=(sender,e)=>ReturnPreview();
 void ReturnPreview(){
  preview.Text=string.Empty;if(!(choice.SelectedItem is ComboBoxItem selectedItem))return;
  // Nothing is shown until a resolution is picked. Any failure while building or pricing the
  // items, such as unreadable quantities, falls back to the subtitle hint.
  try{var resolution=(string)selectedItem.Tag;var amount=ReturnAmount(invoice,BuildReturnItems(invoice,inputs),initial,resolution);preview.Text=ReturnOutcome(resolution,amount)+Environment.NewLine+T(ceo?"saleReturnReady":"saleReturnAwait");}catch(Exception){preview.Text=T("saleReturnSubtitle");}}
 var approve=SettingsAction(actions,ceo?"saleReturnApprove":"requestReturn",async()=>{var body=new JObject{{"inputSchemaVersion",ReturnSchemaVersion},{"receipt",current["id"]},{"resolution",choice.SelectedItem is ComboBoxItem value?(string)value.Tag:null},{"reason",reason.Text},{"items",BuildReturnItems(invoice,inputs)}};
  // The CEO role confirms against a freshly computed balance, so returns that landed after the
  // page opened are reflected in the amount shown.
  if(ceo&&!ConfirmReturnApproval((string)body["resolution"],ReturnAmount(invoice,(JArray)body["items"],ReturnBalance(source,invoice),(string)body["resolution"])))return;
  // The stored total is recomputed once more from the latest balance, just before the plan is
  // built.
  var amount=ReturnAmount(invoice,(JArray)body["items"],ReturnBalance(source,invoice),(string)body["resolution"]);body["total"]=amount;
  // For the CEO role the new record is prepared as a transition from no prior record, together
  // with its stock and sales records. The record is re-parsed from compact JSON into a separate
  // object.
  if(ceo){var preparation=source.PrepareTransition("saleReturn",null,body,ReturnActor());ReturnPlan=new JObject{["records"]=new JArray(JObject.Parse(preparation.Record.ToString(Formatting.None))),["stock"]=new JArray(preparation.Stock),["salesRecords"]=new JArray(preparation.SalesRecords)};}
  else ReturnPlan=new JObject{["records"]=new JArray(source.PrepareRecord("saleReturn",null,body))};
  // Each submission is sent under a fresh key, then ConsumeReturnIfAccepted decides whether to go
  // back.
  await SendStorage("saleReturn/"+Guid.NewGuid().ToString(),ReturnPlan);RecoverCertainReceiptError();await ConsumeReturnIfAccepted(back);},true);
 // With no line left to return, submission is disabled and the hint is shown.
 approve.IsEnabled=inputs.Count>0;if(inputs.Count==0)Caption(()=>T("saleReturnSubtitle"));
 formColumn=null;}
        /// <summary>
        /// Detail page for one return, with the actions that its state and the viewer's role allow,
        /// followed by its version history.
        /// </summary>
        void SaleReturnDetails(JObject record,Action back){
 if(!CanOperate("invoiceReturn")||!saleReturnsSupported)throw new PortalError("role_required");
 DeskPage("saleReturn",back);var source=register;var body=Body(record);var sales=source.RecordVersion("sale",(string)body["receiptVersion"]);string receiptNo=SalesInvoiceRecord.DisplayNumber((string)sales?["body"]?["reference"],(string)body["receipt"]);
 // While the record's sync is pending, every state-changing action is hidden.
 string resolution=(string)body["resolution"],state=(string)body["state"];bool pending=source.SyncState((string)record["id"])=="saleSyncPending",ceo=registerRole=="CEO";
 var card=SettingsCard();Caption(()=>T("saleReturnTitle")+" · "+receiptNo,true);Caption(()=>T(ReturnResolutionKey(resolution))+(resolution=="exchange"?"":" · "+Rm((long)body["total"])));Caption(()=>T(ReturnStatusKey(state)));Caption(()=>string.Join(Environment.NewLine,TextLines("saleReturnDisplay",((DateTimeOffset)body["saleDate"]).ToString("F",Locale()),(string)body["by"],((DateTimeOffset)body["at"]).ToString("F",Locale())))).TextWrapping=TextWrapping.Wrap;
 if(body["cancelReason"]!=null)Caption(()=>string.Format(Strings["saleReturnCancelDisplay"],(string)body["cancelReason"])).TextWrapping=TextWrapping.Wrap;
 if(pending||state=="requested")Caption(()=>T(pending?"saleReturnAwaitSync":"saleReturnAwait")).TextWrapping=TextWrapping.Wrap;
 var sold=sales?["body"]?["lines"] as JArray;
 StockTable(card,new[]{"productName","quantity"},((JArray)body["items"]).Select(item=>new[]{(string)item["name"],QuantityText((long)item["qty"])})).Margin=new Thickness(0,10,0,0);
 var actions=new WrapPanel();card.Children.Add(actions);
 SettingsAction(actions,"refresh",()=>{SaleReturnDetails(record,back);return Task.CompletedTask;},false);
 // A requested return can be approved by the CEO role, which sends stock and sales records, or
 // rejected, which sends the record alone.
 if(!pending&&ceo&&state=="requested"){SettingsAction(actions,"saleReturnApprove",async()=>{if(!ConfirmDesk(T("saleReturnApprove"),ReturnOutcome(resolution,(long)body["total"])))return;var candidate=source.PrepareTransition("saleReturn",record,new JObject{{"state","approved"}},ReturnActor());ReturnPlan=new JObject{["records"]=new JArray(JObject.Parse(candidate.Record.ToString(Formatting.None))),["stock"]=new JArray(candidate.Stock),["salesRecords"]=new JArray(candidate.SalesRecords)};await SendStorage(Id(record),ReturnPlan);RecoverCertainReceiptError();await ConsumeReturnIfAccepted(()=>SaleReturnDetails(record,back));},true);SettingsAction(actions,"rejectLoan",async()=>{if(!ConfirmDesk(T("rejectLoan"),T("saleReturnRejectPrompt")))return;var candidate=source.PrepareTransition("saleReturn",record,new JObject{{"state","rejected"}},ReturnActor());ReturnPlan=new JObject{["records"]=new JArray(JObject.Parse(candidate.Record.ToString(Formatting.None)))};await SendStorage(Id(record),ReturnPlan);RecoverCertainReceiptError();await ConsumeReturnIfAccepted(()=>SaleReturnDetails(record,back));},false);}
 // From approved, the CEO role cancels directly; other roles can only ask for cancellation.
 if(!pending&&state=="approved")SettingsAction(actions,ceo?"saleReturnCancel":"saleReturnRequestCancel",async()=>{
  var dialog=new DeskDialog(this,darkPalette,T(ceo?"saleReturnCancel":"saleReturnRequestCancel"),T(ceo?"saleReturnCancelPrompt":"saleReturnRequestCancelPrompt"),"saleHistory",T("cancel"),520);var reason=dialog.Input("reason","");dialog.SetConfirmation(T(ceo?"confirm":"submit"),false,null);if(!ShowDeskDialog(dialog))return;
  // A cancellation request carries empty stock and sales lists, so nothing is reversed until the
  // CEO role decides.
  var newState=ceo?"cancelled":"cancelRequested";var candidate=source.PrepareTransition("saleReturn",record,new JObject{{"state",newState},{"cancelReason",reason.Text}},ReturnActor());ReturnPlan=new JObject{["records"]=new JArray(JObject.Parse(candidate.Record.ToString(Formatting.None))),["stock"]=ceo?new JArray(candidate.Stock):new JArray(),["salesRecords"]=ceo?new JArray(candidate.SalesRecords):new JArray()};await SendStorage(Id(record),ReturnPlan);RecoverCertainReceiptError();await ConsumeReturnIfAccepted(()=>SaleReturnDetails(record,back));},false);
 // For a pending cancellation, approval moves the return to cancelled with stock and sales
 // records. Rejection puts it back to approved with no prompt and no stock or sales changes.
 if(!pending&&ceo&&state=="cancelRequested"){SettingsAction(actions,"saleReturnApproveCancel",async()=>{if(!ConfirmDesk(T("saleReturnApproveCancel"),T("saleReturnApproveCancelPrompt")))return;var candidate=source.PrepareTransition("saleReturn",record,new JObject{{"state","cancelled"}},ReturnActor());ReturnPlan=new JObject{["records"]=new JArray(JObject.Parse(candidate.Record.ToString(Formatting.None))),["stock"]=new JArray(candidate.Stock),["salesRecords"]=new JArray(candidate.SalesRecords)};await SendStorage(Id(record),ReturnPlan);RecoverCertainReceiptError();await ConsumeReturnIfAccepted(()=>SaleReturnDetails(record,back));},true);SettingsAction(actions,"rejectLoan",async()=>{var candidate=source.PrepareTransition("saleReturn",record,new JObject{{"state","approved"}},ReturnActor());ReturnPlan=new JObject{["records"]=new JArray(JObject.Parse(candidate.Record.ToString(Formatting.None)))};await SendStorage(Id(record),ReturnPlan);RecoverCertainReceiptError();await ConsumeReturnIfAccepted(()=>SaleReturnDetails(record,back));},false);}
 // History compares each version with the one before it: approved after cancelRequested reads as a
 // rejected cancellation, and the cancel reason is shown on requests and on cancellations made
 // directly from approved.
 SettingsCard("history");string earlierState=null;foreach(var version in source.SaleReturnVersions(Id(record))){var step=Body(version);string current=(string)step["state"];var key=earlierState=="cancelRequested"&&current=="approved"?"saleReturnCancellationRejected":ReturnStatusKey(current);Caption(()=>T(key)).TextWrapping=TextWrapping.Wrap;if(current=="cancelRequested"||earlierState=="approved"&&current=="cancelled")Caption(()=>string.Format(Strings["saleReturnCancelDisplay"],(string)step["cancelReason"])).TextWrapping=TextWrapping.Wrap;earlierState=current;}
 formColumn=null;
        }
    }
}
