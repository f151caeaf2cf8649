/*
 * Prints or saves checked settlement reports, and builds the staff profile page with its
 * attendance and payslip histories. Two helpers support the layout: one stretches a panel to fill
 * the rest of the scroll viewport, and one switches the loan action grid between one and two
 * columns. After every await, the code checks three things before touching the screen: the portal
 * is not closed, the same register is still active, and its card is still in Fields.
 * StaffProfileView keeps slips, attendance and the chosen day across renders, and Render rebuilds
 * the whole page from that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Markup;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
namespace RenteRo.External{
public partial class StaffPortal:Window{
	private sealed partial class SettlementHistoryView{
		internal async Task OutputChecked(string format){
			// Stop if the window closed, the register changed or this card is no longer on the
			// page, so the reports never come from a stale view.
			if(portal.closed||!ReferenceEquals(portal.register,db)||!portal.Fields.Children.Contains((UIElement)card.Parent))return;
			var records=visible.Where(item=>item.Checked).Select(item=>item.Record).ToArray();
			if(records.Length==0)return;
			var reports=portal.SettlementHistoryDocuments(db,records);
			// Any format other than "pdf" prints receipts, and only "58" sets the narrow-paper
			// flag.
			if(format!="pdf"){portal.PrintSalesReceipts(reports,format=="58",58,portal.T("settlementHistory"));return;}
			// The suggested file name ends with the current day in Malaysia time, formatted
			// yyyy-MM-dd with the invariant culture.
			var now=CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);var file=portal.PdfSaveDialog($"{portal.T("settlementHistory")} {now}.pdf");
			// The dialog is modal, so the portal state is checked again after it closes. The PDF
			// is then written on a worker thread.
			if((file.ShowDialog(portal)==true)&&!portal.closed&&ReferenceEquals(portal.register,db))await Task.Run(()=>SalesReceiptLayout.SavePdf(reports,file.FileName));
		}
	}
	private sealed class RowSelection{
		public JObject row;
		public SettlementHistoryView view;
		/// <summary>
		/// Holds one row and its view so a callback can select that row by its Id.
		/// </summary>
		internal void Select(){view.Reopen(Id(row));}
	}
	private sealed class RowMatch{
		public string focus;
		/// <summary>
		/// Matches a row when the Id of its record equals focus.
		/// </summary>
		internal bool Matches(SelectableRegisterRow item){return Id(item.Record)==focus;}
	}
	private sealed class MethodSales{
		public JObject body;
		/// <summary>
		/// A missing salesByMethod object or method key gives a dash. A stored zero is still
		/// formatted as money.
		/// </summary>
		internal string Amount(string method){
			var amount=(long?)body["salesByMethod"]?[method];
			if(!amount.HasValue)return "—";
			return Rm(amount.GetValueOrDefault());
		}
	}
	private sealed class PanelFit{
		public FrameworkElement panels;
		public StaffPortal portal;
		public Func<double> minimumHeight;
		public EventHandler fit;
		/// <summary>
		/// Sets the panel height to the space from the panel's top to the bottom of the viewport.
		/// It subtracts the card's bottom padding, border and margin, rounds down, and never goes
		/// below minimumHeight. Example: viewport 800, top 300, bottom 24 gives 476.
		/// </summary>
		internal void Fit(){
			if(!panels.IsLoaded||portal.Scroll.ViewportHeight<=0)return;
			// Adding VerticalOffset gives the top within the scrolled content, so the result does
			// not change with the scroll position.
			double top=panels.TranslatePoint(new Point(0,0),portal.Scroll).Y+portal.Scroll.VerticalOffset;
			double bottom=portal.Card.Padding.Bottom+portal.Card.BorderThickness.Bottom+portal.Card.Margin.Bottom;
			double height=Math.Max(minimumHeight(),Math.Floor(portal.Scroll.ViewportHeight-top-bottom));
			// The height is only assigned when it is unset or off by at least 1. Otherwise each
			// LayoutUpdated would set it again and loop.
			if(double.IsNaN(panels.Height)||Math.Abs(panels.Height-height)>=1)panels.Height=height;
		}
		internal void OnLayoutUpdated(object sender,EventArgs e){Fit();}
		/// <summary>
		/// fit must be the same delegate each time, or the removal in OnUnloaded would not detach
		/// it.
		/// </summary>
		internal void OnLoaded(object sender,RoutedEventArgs e){panels.LayoutUpdated+=fit;Fit();}
		internal void OnUnloaded(object sender,RoutedEventArgs e){panels.LayoutUpdated-=fit;}
	}
	/// <summary>
	/// Keeps panels as tall as the viewport leaves below them, never under minimumHeight, while they are loaded.
	/// </summary>
	void FitPanelHeight(FrameworkElement panels,Func<double> minimumHeight){var fit=new PanelFit{panels=panels,portal=this,minimumHeight=minimumHeight};fit.fit=fit.OnLayoutUpdated;panels.Loaded+=fit.OnLoaded;panels.Unloaded+=fit.OnUnloaded;}
	private sealed class StaffProfileView{
		public JObject query;
		public StaffPortal portal;
		public JArray attendance;
		public DateTime day;
		public JArray slips;
		public Action back;
		public JToken member;
		public JToken company;
		public bool history;
		public bool loans;
		public Action edit;
		public RegisterStorage source;
		public DateTime today;
		public string search;
		internal async Task LoadAttendance(DateTime date){
			// Each request uses a clone, so the added date never ends up in the shared query.
			var request=(JObject)query.DeepClone();
			request["date"]=date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
			var response=await portal.Request("attendance/history",request,false,CancellationToken.None);
			attendance=(JArray)response["history"];
			day=date;
		}
		internal async Task Reload(){
			// Slips load first and attendance for the kept day second. Both replace the stored
			// arrays.
			var response=await portal.Request("payroll/history",query,false,CancellationToken.None);
			slips=(JArray)response["slips"];
			await LoadAttendance(day);
		}
		internal void SlipSaved(JObject slip){
			// Does nothing when the history API is off. Otherwise it replaces any slip with the
			// same period string, so each month appears once.
			if(!history)return;
			string month=(string)slip["period"];
			slips.FirstOrDefault(row=>(string)row["period"]==month)?.Remove();
			slips.Add(slip.DeepClone());
		}
		internal void Render(){
			// Child screens receive Render as their back action, so returning rebuilds this page
			// from the stored state.
			portal.DeskPage("staffProfile",back);
			var identity=portal.SettingsCard(null,null);
			portal.StaffIdentity(member);
			// Staff with a monthly_salary show pay terms. Others show a position caption instead.
			if(member.Value<string>("monthly_salary")!=null)portal.PayTerms(member);
			else portal.Caption(()=>PortalText.Position((string)member["position"],(string)member["job_title"],portal.language),false);
			// Only an explicit 0 marks staff as disabled. A missing value shows nothing.
			if((int?)member["enabled"]==0)portal.Caption(()=>portal.T("disabledStaff"),false);
			// A missing debt is shown as zero.
			portal.Caption(()=>portal.F("staffBalance",new object[]{Rm(((long?)member["debt"]).GetValueOrDefault())}),false);
			var actions=new WrapPanel();
			identity.Children.Add(actions);
			portal.SettingsAction(actions,"payrollOpen",()=>portal.Screen(()=>portal.PayslipPicker(company,member,Render,null,SlipSaved)),true,false);
			if(loans)portal.SettingsAction(actions,"staffLoanPayments",()=>portal.OpenStaffLoanPayments(company,member,Render),false,false);
			if(edit!=null)portal.SettingsAction(actions,(string)member["position"]=="CEO"?"payrollOwnTerms":"editEmployee",()=>portal.Screen(edit),false,false);
			// Without the history API the page stops after the identity card. formColumn is
			// cleared on both exits.
			if(!history){
				portal.Caption(()=>portal.T("staffHistoryApiRequired"),false).TextWrapping=TextWrapping.Wrap;
				portal.formColumn=null;
				return;
			}
			portal.SettingsAction(actions,"refresh",async()=>{
				await Reload();
				// Re-renders only if this page is still shown after the reload.
				if(!portal.closed&&ReferenceEquals(portal.register,source)&&portal.Fields.Children.Contains((UIElement)identity.Parent))Render();
			},false,false);
			var attendanceCard=portal.SettingsCard("staffAttendanceHistory",null);
			var datePicker=portal.CustomerHistoryDate("attendanceDate",day);
			// Days after today cannot be picked.
			datePicker.DisplayDateEnd=today;
			datePicker.Width=240;
			datePicker.HorizontalAlignment=HorizontalAlignment.Left;
			var attendanceActions=new WrapPanel();
			attendanceCard.Children.Add(attendanceActions);
			var days=portal.StockTable(attendanceCard,new[]{"staffAttendanceTime","staffAttendanceAction"},Enumerable.Empty<string[]>());
			days.Margin=new Thickness(0,8,0,0);
			days.MaxHeight=205;
			var noAttendance=portal.Caption(()=>portal.T("attendanceEmpty"),false);
			void ShowAttendance(){
				days.ItemsSource=attendance.Select(row=>new[]{AttendanceTime(row).ToString("HH:mm",portal.DisplayCulture),portal.T((string)row["action"])}).ToList();
				noAttendance.Visibility=attendance.Count==0?Visibility.Visible:Visibility.Collapsed;
			}
			portal.SettingsAction(attendanceActions,"attendanceLoad",async()=>{
				// An empty date field raises invalid_date instead of loading.
				if(!datePicker.SelectedDate.HasValue)throw new PortalError("invalid_date");
				await LoadAttendance(datePicker.SelectedDate.Value);
				if(!portal.closed&&ReferenceEquals(portal.register,source)&&portal.Fields.Children.Contains((UIElement)identity.Parent))ShowAttendance();
			},false,false);
			ShowAttendance();
			var payroll=portal.SettingsCard("staffPayrollHistory",null);
			var filter=portal.Input("staffPayrollSearch",search);
			var table=portal.StockTable(payroll,new[]{"payrollPeriodShort","payrollPaidOn","paymentMethod","payrollGross","payrollNet"},Enumerable.Empty<string[]>());
			table.Margin=new Thickness(0,8,0,0);
			table.MaxHeight=300;
			table.SelectionMode=DataGridSelectionMode.Single;
			var noSlips=portal.Caption(()=>portal.T("staffPayrollNoSlips"),false);
			var tableActions=new WrapPanel();
			payroll.Children.Add(tableActions);
			// The display arrays are the keys and are matched by reference, so the selected grid
			// item maps back to its slip.
			var rows=new Dictionary<string[],JToken>();
			async Task OpenSlip(){
				if(!(table.SelectedItem is string[] key)||!rows.TryGetValue(key,out var row))return;
				var request=(JObject)query.DeepClone();
				request["period"]=row["period"];
				var response=await portal.Request("payroll/read",request,false,CancellationToken.None);
				if(portal.closed||!ReferenceEquals(portal.register,source)||!portal.Fields.Children.Contains((UIElement)identity.Parent))return;
				// A reply without a slip object raises staffPayrollSlipMissing.
				if(!(response["slip"] is JObject slip))throw new PortalError("staffPayrollSlipMissing");
				portal.ShowPayslip(slip,Render);
			}
			var open=portal.SettingsAction(tableActions,"staffPayrollView",OpenSlip,true,false);
			void ShowSlips(){
				search=filter.Text;
				string text=search.Trim();
				rows.Clear();
				// yyyy-MM period strings sort by date under ordinal comparison, so the newest slip
				// comes first.
				foreach(var slip in slips.OrderByDescending(row=>(string)row["period"],StringComparer.Ordinal)){
					string period=(string)slip["period"];
					// A period that does not parse is shown as it is.
					string month=DateTime.TryParseExact(period,"yyyy-MM",CultureInfo.InvariantCulture,DateTimeStyles.None,out var date)?date.ToString("MMMM yyyy",portal.DisplayCulture):period;
					string paid=portal.StaffPayDate(slip);
					string method=(string)slip["payment_method"];
					// The search is matched against the raw period, the month name and the paid
					// date.
					if(text.Length>0&&!TextMatches(period,text)&&!TextMatches(month,text)&&!TextMatches(paid,text))continue;
					rows.Add(new[]{month,paid,string.IsNullOrEmpty(method)?"—":portal.T(method),Rm((long)slip["gross"]),Rm((long)slip["net"])},slip);
				}
				table.ItemsSource=rows.Keys.ToArray();
				// A new ItemsSource drops the selection, so the open button is disabled until a
				// row is chosen.
				open.IsEnabled=false;
				// The caption tells "no slips" apart from "no matches".
				noSlips.Text=portal.T(slips.Count==0?"staffPayrollNoSlips":"staffPayrollNoMatches");
				noSlips.Visibility=rows.Count==0?Visibility.Visible:Visibility.Collapsed;
			}
			table.SelectionChanged+=(sender,e)=>open.IsEnabled=table.SelectedItem!=null;
			table.MouseDoubleClick+=async(sender,e)=>{
				// Only a double-click inside a row opens a slip, not one on a header or blank
				// space.
				if(ItemsControl.ContainerFromElement(table,e.OriginalSource as DependencyObject) is DataGridRow)await portal.RunAction(OpenSlip);
			};
			filter.TextChanged+=(sender,e)=>ShowSlips();
			ShowSlips();
			portal.formColumn=null;
		}
	}
	/// <summary>
	/// An attendance entry's "time" in Malaysia time, read as CustomerLedger.Time reads a record's time.
	/// </summary>
	static DateTime AttendanceTime(JToken row){return CustomerLedger.Time((JObject)row,"time");}
	private sealed partial class LoanActions{
		public UniformGrid actions;
		public StaffPortal portal;
		public Action back;
		internal void Resize(object sender,SizeChangedEventArgs e){
			// Widths under 470 use one column, wider ones use two.
			if(e.WidthChanged)actions.Columns=e.NewSize.Width<470?1:2;
		}
		internal Task OpenLoans(){return portal.Screen(ShowLoans);}
		/// <summary>
		/// Opens the request list of kind "loan".
		/// </summary>
		internal void ShowLoans(){portal.Requests("loan");}
	}
}
}
