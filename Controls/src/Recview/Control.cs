using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using Android.App;

using Lanlavo;
using Locale = Lanlavo.Locale;
using Common;
using UI;

namespace Recview
{
  /// <summary>
  /// A tab in Recview, activity, or window.  Contains may fields and children.
  /// </summary>
  public class Tab : UI.TabPage
  {
    private const int menuEditID = 2089367420;
    private const int menuEditIDDone = 2089367421;

    /// <summary>
    /// Top level container control
    /// </summary>
    public ContainerBase TopContainer;
    /// <summary>
    /// The parent (WINDOW)
    /// </summary>
    public Window _Parent { get; private set; }
    /// <summary>
    /// Script source
    /// </summary>
    public RScript.TabDef TabDef { get; private set; }
    public Common.TaskManager Manager => DrabelioActivity._Manager;

    /// <summary>
    /// Raised when the edit mode menu item is clicked.
    /// </summary>
    public event Controls.ControlBase.EditModeHandler EditMode_Click;

    /// <summary>
    /// The active field; also passed on to the script as its active field.
    /// </summary>
    public override Controls.FieldBase ActiveField
    {
      get { return base.ActiveField; }
      set
      {
        base.ActiveField = value;
        // The script's active field is only set when exactly one node in the tree owns this UI
        // control and that node is a field; any other match count, or a non-field owner, clears
        // it.
        if (_Parent != null && _Parent.Script != null && TopContainer != null)
        {
          if (value != null)
          {
            List<ControlBase> matches = TopContainer.FlatTree.Where(f => f.Control == value).ToList();
            if (matches.Count == 1 && matches[0] is FieldBase field)
              _Parent.Script.ActiveField = field.ScriptObj;
            else
              _Parent.Script.ActiveField = null;
          }
          else
            _Parent.Script.ActiveField = null;
        }
      }
    }

    /// <summary>
    /// The tab is visible unless its top object is hidden.
    /// </summary>
    public override bool VisibleTab =>
      TabDef == null || TabDef.Top == null || TabDef.Top.DisableState() != Common.DisableEnum.Hidden;

    /// <summary>
    /// Initialize the Tab object.
    /// </summary>
    /// <param name="parent">The parent (WINDOW)</param>
    /// <param name="tab">The script object.</param>
    public Tab(Window parent, RScript.TabDef tab) : base(parent, tab.Name, parent.Script.Rec.InsertValues(tab.TabName), false)
    {
      _Parent = parent;
      TabDef = tab;
      TopContainer = ControlBase.Create<ContainerBase> (tab.Top, this);
      if (TopContainer == null)
        throw new Exception("Failed to create top object '" + tab.Top.Name + "'");

      // Add the main container to the UI.DrabelioPage.
      LinearLayout.LayoutParams params1 = new LinearLayout.LayoutParams(
        ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
      // Makes the top container stretch to at least the height of the scroll view, even when its
      // content is shorter.
      FillViewport = true; // Scrollview
      AddView(TopContainer.Control, params1);

      // By convention, each control has a "Control" that is unhidden.
      TopControl = TopContainer.Control;
      // Gives the top control a link back to this tab before any children are created.
      TopControl.Page = this;

      TopControl.FocusableInTouchMode = true;
      TopControl.DescendantFocusability = DescendantFocusability.AfterDescendants; // ByRequest causes scroll problems
      // Children are loaded only after the top control is attached and linked to this page.
      // FlatTree is built on first read and then kept, so it must not be read before this call.
      TopContainer.LoadChildren();

      // PageLoaded runs once here, after the whole tree exists, so every subscribed control can
      // react to it.
      HandlePageEvents(Common.PageEventsEnum.PageLoaded);
    }
    /// <summary>
    /// This constructor leaves TabDef and TopContainer null. HandlePageEvents then returns early
    /// and VisibleTab reports true, so subclasses must build their own content.
    /// </summary>
    protected Tab(Window parent, string name) : base(parent.Activity, name, "", true) 
    {
      _Parent = parent;
    }

    private void HandlePageEvents(Common.PageEventsEnum pageEvent)
    {
      if (TopContainer == null)
        return;

      // Only controls whose script object subscribes to at least one page event are visited.
      List<ControlBase> controls = TopContainer.FlatTree.FindAll(item => item != null && item.ScriptObj.SubscribedPageEvents.Count > 0);
      foreach (ControlBase controlBase in controls)
      {
        List<PageEventDescriptor> eventDescriptors = controlBase.ScriptObj.SubscribedPageEvents.FindAll(item => item.PageEvent == pageEvent);
        if (eventDescriptors is null)
          continue;

        Cache.Record rec = _Parent.Script.Rec;
        Cache.Table rt = rec.Table;
        foreach (PageEventDescriptor ped in eventDescriptors)
        {
          // Defaults to true, so a descriptor without test conditions always applies its action.
          bool process = true;
          if (ped.TestConditions != null)
            foreach (XmlLib.XmlNode test_node in ped.TestConditions)
            {
              Cache.TestClause test = new Cache.TestClause(test_node, rt);
              process = process && rec.Test(test, rec);
            }
          switch (ped.EventAction)
          {
            case PageEventActionsEnum.Enable: if (process) controlBase.Control.IsEnabled = true; break;
            case PageEventActionsEnum.Disable: if (process) controlBase.Control.IsEnabled = false; break;
            case PageEventActionsEnum.Show: if (process) controlBase.Control.IsVisible = true; break;
            case PageEventActionsEnum.Hide: if (process) controlBase.Control.IsVisible = false; break;
          }
        }

        // Each visited control is redrawn once, after all of its descriptors for this event have
        // been applied.
        controlBase.Control.Refresh(0);
      }
    }

    public override (string, string) EditModeLabels()
    {
      (string activateLabel, string deactivateLabel) = base.EditModeLabels();
      // Labels from the tab definition replace the base labels only when they are non-empty.
      if (!string.IsNullOrEmpty(TabDef.EditModeActivateLabel))
        activateLabel = TabDef.EditModeActivateLabel;
      if (!string.IsNullOrEmpty(TabDef.EditModeDeactivateLabel))
        deactivateLabel = TabDef.EditModeDeactivateLabel;

      return new(activateLabel, deactivateLabel);
    }

    public override void EditModeClickHandler()
    {
      // The state stays 0 if neither the Edit nor the Done menu item is present.
      LastKnownEditModeState = 0;
      MenuItem mi = DrabelioActivity.CurrentActivity.GetMenuItem(menuEditID);
      if (mi != null)
      {
        // We are activating.
        mi.Label = string.IsNullOrEmpty(TabDef.EditModeDeactivateLabel) ? Locale.Res.ButtonDone : TabDef.EditModeDeactivateLabel;
        // Swapping the id is the toggle. On the next click the Edit lookup fails and the Done
        // branch runs, which swaps the id back.
        mi.Id = menuEditIDDone;
        LastKnownEditModeState = menuEditIDDone;
        // The options menu is rebuilt so the changed label and id take effect.
        DrabelioActivity.CurrentActivity.InvalidateOptionsMenu();
        HandlePageEvents(Common.PageEventsEnum.EditModeActivated);
      }
      else
      {
        mi = DrabelioActivity.CurrentActivity.GetMenuItem(menuEditIDDone);
        if (mi != null)
        {
          // We're deactivating
          mi.Label = string.IsNullOrEmpty(TabDef.EditModeActivateLabel) ? Locale.Res.ButtonEdit : TabDef.EditModeActivateLabel;
          mi.Id = menuEditID;
          LastKnownEditModeState = menuEditID;
          DrabelioActivity.CurrentActivity.InvalidateOptionsMenu();
          HandlePageEvents(Common.PageEventsEnum.EditModeDeactivated);
        }
      }

      // Subscribers are notified on every click, whichever branch ran and even when no menu item
      // was found.
      EditMode_Click?.Invoke();
    }

    private void UnsubscribeEditModeTargets()
    {
      if (EditMode_Click != null)
      {
        // Each delegate is removed one by one, so a later Activate starts from an empty invocation
        // list.
        foreach (var subscriber in EditMode_Click?.GetInvocationList())
          EditMode_Click -= (Controls.ControlBase.EditModeHandler)subscriber;
      }
    }

    /// <summary>
    /// Clean up when switching to another tab.
    /// </summary>
    public override void Cleanup()
    {
      _Parent = null;
      TopContainer = null;
      UnsubscribeEditModeTargets();

      base.Cleanup();
    }

    /// <summary>
    /// Make this tab active and add possibily the edit control.
    /// </summary>
    public override void Activate()
    {
      base.Activate();
      Refresh();
      if (TabDef != null && TabDef.OnActivate != null && TabDef.OnActivate.Count > 0)
      {
        // Catch all errors
        MessageBox.Catch(() => TabDef.OnActivate.Execute(_Parent.Script.Rset, _Parent.Script));
        // OnlyOnce actions are dropped after their first run, so later activations of this tab
        // skip them. The removal happens even if execution raised an error, since Catch handles
        // it.
        TabDef.OnActivate.RemoveAll(f => f.OnlyOnce);
      }
      if (TabDef != null && TabDef.EditMode)
      {
        // Always recreate the edit menu item if tab is an edit tab
        UnsubscribeEditModeTargets();
        AddEditModeButton();
        // Only controls that report RespondsToEditMode are wired to the edit toggle.
        editModeTargets = TopContainer.FlatTree.FindAll(item => item.Control?.RespondsToEditMode == true);

        if (editModeTargets != null)
          foreach (ControlBase control in editModeTargets)
            EditMode_Click += () => control.Control.EditMode_Clicked();

      }
      else
      {
        // Not an edit tab.
        RemoveEditModeButton();
      }

      // PageActivated runs last, after OnActivate and the edit-mode setup, so its tests see the
      // record state they left.
      HandlePageEvents(Common.PageEventsEnum.PageActivated);
    }

    private List<ControlBase> editModeTargets = new();

    /// <summary>
    /// Show the edit menu button in the action bar
    /// </summary>
    MenuItem AddEditModeButton()
    {
      // Removing first keeps at most one edit item in the menu, whether it currently carries the
      // Edit or the Done id.
      RemoveEditModeButton();
      MenuItem mi = new(EditModeLabels().Item1, 0, (s, e) => EditModeClickHandler(), menuEditID);
      DrabelioActivity.CurrentActivity.AddMenuItem(mi);
      // A freshly added item always starts in the not-editing state.
      LastKnownEditModeState = menuEditID;
      return mi;
    }

    /// <summary>
    /// Remove the edit menu button in the action bar
    /// </summary>
    void RemoveEditModeButton()
    {
      // The item may carry either id, depending on the last toggle. The Edit id is tried only when
      // no Done item was removed.
      if (!DrabelioActivity.CurrentActivity.RemoveMenuItem(menuEditIDDone))
        DrabelioActivity.CurrentActivity.RemoveMenuItem(menuEditID);
      LastKnownEditModeState = 0;
    }

    /// <summary>
    /// A background refresh action.  See RScript.TabDef.BackgroundRefresh.
    /// </summary>
    public override void BackgroundRefreshAction()
    {
      base.BackgroundRefreshAction();
      // The parent may already be cleared by Cleanup, in which case nothing is refreshed.
      _Parent?.RefreshTabs();
    }

    /// <summary>
    /// Find and return the control that represents Field f.
    /// </summary>
    /// <param name="f"></param>
    /// <returns></returns>
    public FieldBase FindField(Cache.Field f)
    {
      return TopContainer?.FindField(f);
    }
  }

  /// <summary>
  /// A Tab to catch error messages.
  /// </summary>
  public class ErrorTab : Tab
  {
    /// <summary>
    /// Constructor inserts the record's status and error message in the tab.
    /// </summary>
    /// <param name="parent">The parent</param>
    /// <param name="script">The script whose record status and message are shown.</param>
    public ErrorTab(Window parent, RScript script) 
      : base(parent, Locale.Res.TabErrorInfo)
    {
      Controls.GroupBox gbox_error = Controls.GroupBox.Box(parent.Activity, null);
      TopControl.AddControl(gbox_error);

      // Create some labels since we don't want to create any real field objects.
      string type = "Error";
      // SUCCESS and WARNING get their own text, both error statuses read as Error, and any other
      // status reads as Unknown.
      switch (script.Rec.Status)
      {
        case Cache.Record.StatusEnum.SUCCESS: type = "Success"; break;
        case Cache.Record.StatusEnum.WARNING: type = "Warning"; break;
        case Cache.Record.StatusEnum.NEW_ERROR:
        case Cache.Record.StatusEnum.MODIFIED_ERROR: type = "Error"; break;
        default: type = "Unknown"; break;
      }

      // The field data is kept in members so it stays referenced while the text fields display it.
      status = new Common.StaticFieldData(type, "Status");
      Controls.TextField error_text = new Controls.TextField(parent.Activity, status, 1, false, false);
      gbox_error.AddControl(error_text);

      error_msg = new Common.StaticFieldData(script.Rec.ErrorMsg, "Message");
      error_msg.LabelAbove = true;
      // The message gets 10 lines with its label above it, because it can be long; the status uses
      // a single line.
      error_text = new Controls.TextField(parent.Activity, error_msg, 10, false, false, false);
      gbox_error.AddControl(error_text);
    }

    Common.StaticFieldData status, error_msg;
  }

  /// <summary>
  /// Abstract control that parallels the Script.RecviewObj class which is the script control.
  /// The class tries to abstract the specifics of the underlying UI but you can easily get at it 
  /// with the .Control property.
  /// </summary>
  public abstract class ControlBase : IDisposable
  {
    /// <summary>
    /// Create a new control (of script control) which concrete instances have been registered.
    /// Raises an exception on error.
    /// </summary>
    /// <param name="script_obj"></param>
    /// <param name="tab"></param>
    /// <returns></returns>
    private static DynamicCreator<ControlBase> ControlObjs = new();
    public static T Create<T>(RScript.RecviewObj script_obj, Tab tab) where T : class
    {
      // Concrete controls are looked up by the script object's name, and the script object and tab
      // are passed as constructor arguments.
      return ControlObjs.Create<T>(script_obj.Name, new object[] { script_obj, tab });
    }
    /// <summary>
    /// The script object of this control.
    /// </summary>
    public RScript.RecviewObj ScriptObj { get; protected set; }
    /// <summary>
    /// Cached tab for general use.
    /// </summary>
    public Tab Tab {  get; protected set; }
    /// <summary>
    /// The UI control abstracted by the derived object.
    /// </summary>
    public Controls.ControlBase Control { get; protected set; }
    public bool IsEnabled { get { return Control == null ? true : Control.IsEnabled; } }
    public bool ScanTarget { set { if (Control != null) Control.ScanTarget = value; } }

    /// <summary>
    /// Initialize the object.  If derived directly from Control(), then the Initialize method
    /// must be called to set the Control object.
    /// </summary>
    /// <param name="script_obj"></param>
    /// <param name="tab"></param>
    protected ControlBase(RScript.RecviewObj script_obj, Tab tab)
    {
      ScriptObj = script_obj;
      Tab = tab;
      // Links the script object back to this control; Cleanup breaks the link by setting it to
      // null.
      ScriptObj.SetControl(this);
    }

    public virtual void Dispose()
    {
      Cleanup();
    }

    /// <summary>
    /// Recursively clean up all allocated storage.
    /// </summary>
    public virtual void Cleanup()
    {
      if (ScriptObj != null)
        ScriptObj.SetControl(null);
      ScriptObj = null;
      Tab = null;
      Control = null;
    }


    /// <summary>
    /// Create any children.  Raises exception on error.
    /// </summary>
    public virtual void LoadChildren()
    {
    }

    protected int _RefreshRunning = 0;
    /// <summary>
    /// Reevalutate the control and if changed, refresh it and its parents to 
    /// accomodate any new size.  Suitable for subclasses to override.
    /// Controls that have no state may ignore this.
    /// </summary>
    public virtual void Refresh()
    {
      // This guards against re-entry. If Tab.Refresh calls back into this control while it is
      // refreshing, the nested call is skipped and logged instead of recursing.
      if (!IsRefreshRunning)
      {
        ++_RefreshRunning;
        try
        {
          // The tab is refreshed only when the control reports a change, for example in size.
          if (Control?.Refresh(0) == true && Tab != null)
            Tab.Refresh();
        }
        finally
        {
          --_RefreshRunning;
        }
      }
      else
      {
        Console.WriteLine("**** Refresh skipped " + this.ToString());
      }
    }
    protected bool IsRefreshRunning => _RefreshRunning > 0;

    /// <summary>
    /// Refresh just the label if necessary
    /// </summary>
    public virtual void RefreshLabel()
    {
      if (Control != null)
        Control.RefreshLabel(false);
    }

    /// <summary>
    /// Reload (from script) the control
    /// </summary>
    public virtual void Reload()
    {
      if (Control != null)
        Control.Reload();
    }

    /// <summary>
    /// Indicate whether the field is required or not.
    /// </summary>
    /// <param name="required"></param>
    public virtual void SetRequired(bool required)
    { }

    /// <summary>
    /// Refresh the control representing field f.
    /// </summary>
    /// <param name="f"></param>
    public virtual void Refresh(Cache.Field f)
    {
    }

    /// <summary>
    /// Shows the scan target indicator.
    /// </summary>
    /// <param name="show_indicator"></param>
    public void ShowScanTarget(bool show_indicator)
    {
      if (Control != null)
        Control.ShowScanTarget(show_indicator);
    }
  }

  /// <summary>
  /// A container for other controls.  This must contain a descendant of RScript.RecviewObjContainer
  /// or I suppose can be overridden for other purposes.
  /// </summary>
  public abstract class ContainerBase : ControlBase
  {
    /// <summary>
    /// This hides the base property; the stored control is expected to be a GroupBox, otherwise the
    /// cast throws.
    /// </summary>
    new public Controls.GroupBox Control { get { return (Controls.GroupBox)base.Control; } set { base.Control = value; } }
    /// <summary>
    /// The script object must be a container type.
    /// </summary>
    new public RScript.RecviewObjContainer ScriptObj
    { get { return (RScript.RecviewObjContainer)base.ScriptObj; } }

    /// <summary>
    /// Flatten the tree from this node on.
    /// </summary>
    public List<ControlBase> FlatTree
    {
      get
      {
        if (_FlatTree == null)
        {
          // The order is depth-first, with each container before its contents. For example,
          // container A holding container B (with field C) and field D gives [A, B, C, D].
          _FlatTree = new List<ControlBase> { this };

          foreach (ControlBase child in Children)
          {
            if (child is ContainerBase)
              _FlatTree.AddRange(((ContainerBase)child).FlatTree);
            else
              _FlatTree.Add(child);
          }
        }
        return _FlatTree;
      }
    }
    private List<ControlBase> _FlatTree = null;

    /// <summary>
    /// List of children.
    /// </summary>
    protected List<ControlBase> Children = new List<ControlBase>();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="script_obj"></param>
    /// <param name="tab"></param>
    public ContainerBase(RScript.RecviewObj script_obj, Tab tab) : base(script_obj, tab)
    {
    }

    public override void Cleanup()
    {
      // Disposing each child cleans up its own subtree recursively before this node releases its
      // references.
      if (Children != null)
        foreach (ControlBase child in Children)
          child.Dispose();
      Children = null;

      base.Cleanup();
    }

    /// <summary>
    /// Create children and add to parent
    /// </summary>
    public override void LoadChildren()
    {
      if (ScriptObj != null)
      {
        foreach (RScript.RecviewObj item in ScriptObj.Children)
        {
          // Debug trap
          UI.MessageBox.Catch(() =>
          {
            ControlBase child = Create<ControlBase>(item, Tab);
            // A null result from Create is skipped and nothing is added.
            if (child != null)
              Add(child);
          });
        }
      }
    }


    /// <summary>
    /// Add one child to the parent
    /// </summary>
    /// <param name="child"></param>
    public void Add(ControlBase child)
    {
      // The child's own children are loaded before its control is attached, so it joins the layout
      // fully built.
      Children.Add(child);
      child.LoadChildren();

      // Children without a UI control stay in the tree but add nothing to the layout.
      if (child.Control != null)
        Control.AddControl(child.Control);
    }


    /// <summary>
    /// Search for and return a field control matching script field f.
    /// </summary>
    /// <param name="f"></param>
    /// <returns></returns>
    public FieldBase FindField(Cache.Field f)
    {
      FieldBase found = null;
      foreach (ControlBase control in Children)
      {
        // The search runs depth-first in child order and returns the first match; the result is
        // null when no field matches.
        if (control is ContainerBase)
          found = ((ContainerBase)control).FindField(f);
        else if (control is FieldBase && ((FieldBase)control).ScriptObj.Field == f)
          found = (FieldBase)control;
        if (found != null)
          break;
      }
      return found;
    }

    /// <summary>
    /// Execture the refresh action.
    /// </summary>
    public override void Refresh(Cache.Field f)
    {
      foreach (ControlBase child in Children)
        child.Refresh(f);
    }
  }

  /// <summary>
  /// A container extedning horizonally, as large as possible.
  /// </summary>
  public class Row : ContainerBase
  {
    public Row(RScript.Row script_obj, Tab tab)
      : base(script_obj, tab)
    {
      Controls.GroupBox ctrl = Controls.GroupBox.Row(tab.Context, script_obj, script_obj.Widths);
      ctrl.NoStretch = script_obj.NoStretch;
      Control = ctrl;
    }
  }


  /// <summary>
  /// A column extending vertically, as large as possible.
  /// </summary>
  public class Col : ContainerBase
  {
    public Col(RScript.Col script_obj, Tab tab)
      : base(script_obj, tab)
    {
      Controls.GroupBox gb = Controls.GroupBox.Col(tab.Context, script_obj);
      gb.NoStretch = script_obj.NoStretch;
      Control = gb;
    }
  }


  /// <summary>
  /// A group box container.
  /// </summary>
  public class GroupBox : ContainerBase
  {
    public GroupBox(RScript.GroupBox script_obj, Tab tab)
      : base(script_obj, tab)
    {
      Controls.GroupBox gb = new Controls.GroupBox(tab.Context, script_obj);
      gb.NoStretch = script_obj.NoStretch;
      Control = gb;
    }
  }

  /// <summary>
  /// A static text field, a label and a scan target.
  /// </summary>
  public class Label : ControlBase
  {
    public Label(RScript.Label script_obj, Tab tab)
      : base(script_obj, tab)
    {
      // A label is shown only when the script gives non-empty text, and centering applies only
      // when there is no label.
      bool label = !string.IsNullOrEmpty(script_obj.GetLabel());
      Controls.StaticTextField sfield = new Controls.StaticTextField(tab.Context,
        script_obj, label, !label && script_obj.Center);
      Control = sfield;
    }
  }

  /// <summary>
  /// Displays a static image
  /// </summary>
  public class Image : ControlBase
  {
    public Image(RScript.Image script_obj, Tab tab)
      : base(script_obj, tab)
    {
      Controls.StaticImageField sfield = new Controls.StaticImageField(this.Tab.Context,
        script_obj);
      this.Control = sfield;
    }
  }

  /// <summary>
  /// Adds space
  /// </summary>
  public class Space : ControlBase
  {
    public Space(RScript.Space script_obj, Tab tab)
      : base(script_obj, tab)
    {
      Controls.StaticSpace space = new Controls.StaticSpace(this.Tab.Context,
        script_obj.Height, script_obj.NoStretch);
      this.Control = space;
    }
  }

  /// <summary>
  /// A field object.  This is a top-level object (parallels that in RScript, though RScript makes
  /// no distinction between top-level and child controls, except that it has a "top-level" flag for each control).
  /// </summary>
  public abstract class FieldBase : ControlBase
  {
    /// <summary>
    /// Cast to a field-type control only when is is a field type, otherwise return null.
    /// </summary>
    public Controls.FieldBase FieldControl 
    { 
      // Returns null unless the control is a UI field, so non-field controls are never cast.
      get { return Control == null || !(Control is Controls.FieldBase) ? null : (Controls.FieldBase)Control; } 
      set { Control = value; } 
    }
    /// <summary>
    /// The script object must be a field type.
    /// </summary>
    new public RScript.RecviewField ScriptObj => (RScript.RecviewField)base.ScriptObj;

    public FieldBase(RScript.RecviewObj script_obj, Tab tab)
      : base(script_obj, tab)
    {
    }

    /// <summary>
    /// Refresh if it matched.
    /// </summary>
    public override void Refresh(Cache.Field f)
    {
      // Only the control bound to this script field refreshes; all others ignore the call.
      if (ScriptObj.Field == f && Control != null)
        Refresh();
    }

    public override void SetRequired(bool required)
    {
      if (FieldControl != null)
        FieldControl.SetRequired(required);
    }
  }
}
