/*
 * Builds the window from the adapter's texts and tool list, and drives the adapter from two
 * buttons. Scan turns the Root box into ForgeSettings, saves them, runs the adapter's scan on the
 * thread pool and refills the grid, keeping each row's Finding in its Tag. Run reads the selected
 * tool and that Tag, asks first for a Dangerous tool, calls the adapter on the pool and shows the
 * result. Each job disables its own button until it ends, so a second click can't restart it
 * meanwhile.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RegistryForgeUltimate;

/// <summary>
/// The main window: a scan of the registry in a grid, and the adapter's tools run on the selected
/// finding. Scans and tools run off the UI thread because the adapter does its work synchronously.
/// </summary>
public sealed class MainForm : Form
{
 private readonly IProductAdapter adapter;
 private readonly TextBox root=new(){Dock=DockStyle.Fill};
 private readonly Button scan=new(){Text="Scan",AutoSize=true},run=new(){Text="Run",Dock=DockStyle.Bottom,Height=32};
 private readonly Label error=new(){AutoSize=true,ForeColor=Color.Firebrick},description=new(){Dock=DockStyle.Bottom,Height=64};
 private readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
 private readonly ListBox tools=new(){Dock=DockStyle.Fill,DisplayMember="Title"};
 private readonly TextBox output=new(){Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Font=new Font(FontFamily.GenericMonospace,9)};
 public MainForm(IProductAdapter adapter)
 {
  this.adapter=adapter;Text=adapter.Product;Width=1200;Height=800;root.Text=SettingsStore.Load().Root??"";
  foreach(var c in new[]{"Category","Name","Status","Value","Detail","Severity","Path"})grid.Columns.Add(c,c);
  // The handler is attached before the items are added, so setting index 0 fills the description
  // at start; this needs the adapter to offer at least one tool.
  tools.SelectedIndexChanged+=(_,_)=>description.Text=(tools.SelectedItem as ToolSpec)?.Description;tools.Items.AddRange(adapter.Tools.ToArray());tools.SelectedIndex=0;
  var scope=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=3};scope.ColumnStyles.Add(new ColumnStyle());scope.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  scope.Controls.AddRange(new Control[]{new Label{Text="Root",AutoSize=true,Anchor=AnchorStyles.Left},root,scan});
  var inventory=new GroupBox{Text=adapter.InventoryTitle,Dock=DockStyle.Fill};inventory.Controls.Add(grid);
  var lower=new SplitContainer{Dock=DockStyle.Fill};lower.Panel1.Controls.AddRange(new Control[]{tools,description,run});lower.Panel2.Controls.Add(output);
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1};
  layout.Controls.AddRange(new Control[]{new Label{Text=adapter.Brand,AutoSize=true,Font=new Font(Font.FontFamily,16,FontStyle.Bold)},new Label{Text=adapter.Tagline,AutoSize=true},scope,error,inventory,lower});
  for(int i=0;i<4;i++)layout.RowStyles.Add(new RowStyle());layout.RowStyles.Add(new RowStyle(SizeType.Percent,55));layout.RowStyles.Add(new RowStyle(SizeType.Percent,45));
  Controls.Add(layout);
  // Load starts a first scan, so the grid is filled as the window opens.
  Load+=async(_,_)=>await Scan();scan.Click+=async(_,_)=>await Scan();run.Click+=async(_,_)=>await Run();
 }
 /// <summary>
 /// Blank or whitespace becomes null, which scans no extra key; otherwise the text is trimmed, so '
 /// HKCU\Software\Demo ' becomes 'HKCU\Software\Demo'.
 /// </summary>
 private ForgeSettings Settings=>new(string.IsNullOrWhiteSpace(root.Text)?null:root.Text.Trim());
 /// <summary>
 /// Saves the Root first, so the scope a user typed is there at the next start.
 /// </summary>
 private async Task Scan()
 {
  // The settings are read here on the UI thread, before the work moves to the pool, because the
  // worker must not touch the Root box.
  var settings=Settings;SettingsStore.Save(settings);scan.Enabled=false;
  var snapshot=await Task.Run(()=>adapter.ScanAsync(settings));
  // Cells follow the column order, which puts Severity before Path, not the order of the record's
  // fields.
  grid.Rows.Clear();foreach(var f in snapshot.Findings)grid.Rows[grid.Rows.Add(f.Category,f.Name,f.Status,f.Value,f.Detail,f.Severity,f.Path)].Tag=f;
  grid.ClearSelection();error.Text=snapshot.Error??"";scan.Enabled=true;
 }
 private async Task Run()
 {
  if(tools.SelectedItem is not ToolSpec tool)return;
  if(tool.Dangerous&&MessageBox.Show(this,tool.Description+(tool.RequiresAdmin?"\r\n\r\nAdministrator rights are required.":""),tool.Title,MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
  // With no row selected the target is null; tools that need a finding answer with a message
  // instead of running.
  var target=grid.SelectedRows.Count>0?grid.SelectedRows[0].Tag as Finding:null;var settings=Settings;run.Enabled=false;
  var result=await Task.Run(()=>adapter.RunAsync(tool.Id,target,settings));
  output.Text=result.Message+"\r\n\r\n"+result.Output;run.Enabled=true;
 }
}
