/*
 * Base fragment for editors that change a byte copy of a file and report back through callbacks.
 * The constructor keeps the loaded bytes in Input and, when they are non-null, a separate array
 * copy in Output, so a subclass can rewrite Output while Input stays as loaded. Save hands Output
 * to the save callback and Complete fires the completion callback, each only when one was
 * supplied. Subclasses provide Edit, and OnCreate asks for a menu bar and resets the action bar to
 * standard navigation with no tabs.
 */
using System;
using System.Linq;

using Android.Graphics;
using Android.OS;
using Android.Widget;
using Android.Graphics.Drawables.Shapes;
using Android.Graphics.Drawables;
using Android.Views;

using Global;
using UI;
using static Recview.RScript;

namespace Controls
{
  public abstract class FileEditor : DrabelioFragment
  {
    #region Declarations and Initialization

    protected Recview.RScript.File _Parent;
    protected string Filename;
    protected Byte[] Input;
    protected Byte[] Output;
    protected OnSaveFunc OnSave;
    protected OnCompleteFunc OnComplete;

    public delegate void OnSaveFunc(Byte[] filedata);
    public delegate void OnCompleteFunc();

    /// <summary>
    /// These sizes are scaled by device density and rounded up once, when the class is first used;
    /// at density 1.5, Radius is 6, Margin is 12 and ToolSize is 54.
    /// </summary>
    public static int Radius = (int)Math.Ceiling(4 * UI.DrabelioApplication.DeviceDensity);
    public static int Margin = (int)Math.Ceiling(8 * UI.DrabelioApplication.DeviceDensity);
    public static int ToolSize = (int)Math.Ceiling(36 * UI.DrabelioApplication.DeviceDensity);

    /// <summary>
    /// With null filedata, Output also stays null, so Save would pass null to the callback.
    /// </summary>
    protected FileEditor(Recview.RScript.File parent, string filename, Byte[] filedata, OnSaveFunc onsave, OnCompleteFunc oncomplete = null)
      : base()
    {
      _Parent = parent;
      Filename = filename;
      Input = filedata;
      OnSave = onsave;
      OnComplete = oncomplete;
      if (Input != null)
        Output = Input.ToArray();
    }

    /// <summary>
    /// The bytes and callbacks are dropped after base disposal; from then on Save and Complete do
    /// nothing because both callbacks are null.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      _Parent = null;
      Filename = null;
      Input = null;
      Output = null;
      OnSave = null;
      OnComplete = null;
    }

    #endregion
    #region Methods

    public abstract void Edit();

    #endregion
    #region Fragment Implementation

    public override void OnCreate(Android.OS.Bundle savedInstanceState)
    {
      // require menu bar
      MBRequired = 1;

      base.OnCreate(savedInstanceState);

      // set the action bar for this fragment
      if (ActionBar.NavigationMode != Android.App.ActionBarNavigationMode.Standard)
        ActionBar.NavigationMode = Android.App.ActionBarNavigationMode.Standard;
      // Any tabs left on the shared action bar are removed, whatever its navigation mode was.
      ActionBar.RemoveAllTabs();
    }

    #endregion
    #region Button Events

    /// <summary>
    /// This passes the current Output rather than Input, so a subclass must put its edits into
    /// Output before calling it.
    /// </summary>
    public virtual void Save()
    {
      if (OnSave != null)
        OnSave(Output);
    }

    public virtual void Complete()
    {
      if (OnComplete != null)
        OnComplete();
    }

    #endregion
  }
}
