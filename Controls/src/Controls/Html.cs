/*
 * Embeds a WebView inside a bordered frame, optionally under a label, and sizes it from a line
 * count. Content is fetched from the data object either as a URL or as HTML text. Loading is
 * deferred until the inner control is first laid out, and Reload can repeat it later. A
 * WebViewClient blocks navigation while the control is disabled and can send links that leave the
 * loaded address to an external viewer. Cleanup disposes the views and clears the data, after
 * which Reload does nothing.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Common;
using Global;
using static Recview.RScript;

using UI;

namespace Controls
{
	public class Html : ControlBase
	{
		private Recview.RScript.Html HtmlData;
		private LinearLayout _HtmlFrame;
		private HtmlCtrl _HtmlCtrl;
		private int _HtmlHeight;
		/// <summary>
		/// When true, links outside the loaded address are loaded inside the WebView instead of
		/// being handed to External.ShowUrl.
		/// </summary>
		bool NoExternal;
		
		//--------------------------------------------------

		public Html(TabPage tab, Recview.RScript.Html data)
		   	: base(tab.Context, data)
		{	
			HtmlData = data;
			NoExternal = HtmlData.NoExternal;
			IsStretchable = !data.NoStretch;

			var line_h = 19.2;
			var lines = data.Lines;
			if (lines == 0) 
			{
				lines = 1;
			}
			// Height in pixels from the line count, e.g. 3 lines at density 2 give 3 × ceil(38.4)
			// + 9.6 = 126.6, truncated to 126.
			_HtmlHeight = (int)((lines * Math.Ceiling(line_h * DrabelioApplication.DeviceDensity)) + (line_h / 2));
			
			NoAutoLabelWidth = true;
			Orientation = Orientation.Vertical;
			
			DontInterceptTouch = true;
			
			var s = data.GetLabel();
			if (!string.IsNullOrEmpty(s))
			{
				AddLabel(tab.Context, s, false, true);
			}
	
			_HtmlFrame = new LinearLayout(tab.Context);
			_HtmlFrame.Orientation = Orientation.Vertical;
			AddView(_HtmlFrame, LayoutParams.MatchParent, LayoutParams.MatchParent);

			ShapeDrawable fill = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
			fill.Paint.Color = Constants.TableBackground;
			fill.Paint.SetStyle(Paint.Style.Fill);
			
			ShapeDrawable border = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
			border.Paint.Color = Constants.TableBorder;
			border.Paint.SetStyle(Paint.Style.Stroke);
			border.Paint.StrokeWidth = 2;
			
			_HtmlFrame.Background = new LayerDrawable(new Drawable[] { fill, border });
			_HtmlFrame.SetPadding(2,2,2,2);

			_HtmlCtrl = new HtmlCtrl(tab.Context, this);
			var p = new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
			p.Weight = 1;
			_HtmlFrame.AddView(_HtmlCtrl, p);
			SetBackgroundColor(IsEnabled ? Constants.NormalFieldBackground : Setup.Instance.ReadonlyBackgroundColor);
		}
				
		/// <summary>
		/// Disposes the inner views and clears HtmlData; the null checks in Reload and the delegate
		/// then make later calls do nothing.
		/// </summary>
		public override void Cleanup()
		{
			if (_HtmlCtrl != null)
			{
				_HtmlCtrl.Dispose();
			}
			_HtmlCtrl = null;
			
			if (_HtmlFrame != null)
			{
				_HtmlFrame.Dispose();
			}
			_HtmlFrame = null;
			
			HtmlData = null;
			base.Cleanup();
		}		
		
		protected override int SuggestedMinimumHeight
		{
			get
			{
				// The label's MeasuredHeight is zero until the label has been measured.
				var h = _HtmlHeight + PaddingTop + PaddingBottom;
				if (Label != null)
					h += Label.MeasuredHeight;
				return h;
			}
		}

		//--------------------------------------------------
		
		public override bool Refresh(int level = 0)
		{
			SetBackgroundColor(IsEnabled ? Constants.NormalFieldBackground : Setup.Instance.ReadonlyBackgroundColor);		
			return base.Refresh(level);
		}
		
		/// <summary>
		/// Loads the URL or the HTML text depending on UseUrl, and does nothing after Cleanup.
		/// </summary>
		public override void Reload()
		{
			if (HtmlData != null && _HtmlCtrl != null)
			{
				if (HtmlData.UseUrl)
				{
					var url = HtmlData.GetUrl();
					_HtmlCtrl.LoadUrl(url);
				}
				else
				{
					var html = HtmlData.GetHtml();
					_HtmlCtrl.LoadHtml(html);
				}
			}
		}

		//--------------------------------------
	
		public class HtmlCtrl : ViewGroup
		{
			private Html _Parent;
			private WebView Ctrl;
			private HtmlDelegate _HtmlDelegate;
			private bool Initialized;
			
			string InternalUrl = "internal:/";
			string LoadedUrl = "";
			
			//---------------------------------
		
			public HtmlCtrl(Context context, Html parent)
				: base(context)
			{
				_Parent = parent;

				// The base URL from the data replaces the field's initial value and is used for
				// all HTML loads.
				InternalUrl = parent.HtmlData.UrlBase;

				Ctrl = new WebView(context);
				_HtmlDelegate = new HtmlDelegate(this);
				Ctrl.SetWebViewClient(_HtmlDelegate);
				AddView(Ctrl, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			}
			
			protected override void Dispose(bool disposing)
			{
				_Parent = null;
				Ctrl = null;
	
				base.Dispose(disposing);
			}
			
			protected override int SuggestedMinimumHeight
			{
				get
				{
					return _Parent._HtmlHeight + PaddingTop + PaddingBottom;
				}
			}

			//---------------------------------
			
			public void LoadHtml(string html)
			{
				// Recording the base URL as LoadedUrl lets links under it stay inside the WebView.
				LoadedUrl = InternalUrl;
				Ctrl.LoadDataWithBaseURL(LoadedUrl, html, "text/html", "utf-8", "");
			}
	
			public void LoadUrl(string url)
			{
				LoadedUrl = url;
				Ctrl.LoadUrl(url);
			}			
			
			//---------------------------------

			protected override void  OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
			{
				var widthSize = MeasureSpec.GetSize(widthMeasureSpec);
				var widthMode = MeasureSpec.GetMode(widthMeasureSpec);
				
				var heightSize = MeasureSpec.GetSize(heightMeasureSpec);
				var heightMode = MeasureSpec.GetMode(heightMeasureSpec);
				
				var wmin = 1;
				if (widthMode == MeasureSpecMode.Exactly || (widthMode == MeasureSpecMode.AtMost && wmin > widthSize))
				{
					wmin = widthSize;
				}

				// Height is the line-based minimum unless the spec is Exactly or an AtMost limit
				// is smaller.
				var hmin = SuggestedMinimumHeight;
				if (heightMode == MeasureSpecMode.Exactly || (heightMode == MeasureSpecMode.AtMost && hmin > heightSize))
				{
					hmin = heightSize;
				}

				SetMeasuredDimension(wmin, hmin);
				
				// The WebView receives the unchanged parent specs; OnLayout then stretches it to
				// this control's full size.
				MeasureChildren(widthMeasureSpec, heightMeasureSpec);
			}

			protected override void OnLayout (bool changed, int l, int t, int r, int b)
			{
				if (Ctrl != null)
				{
					// The first layout triggers the initial load through the parent, so content is
					// fetched only once the view is in place.
					if (!Initialized)
					{
						_Parent.Reload();
						Initialized = true;
					}
					Ctrl.Layout(0, 0, Width, Height);
				}
			}
			
			//---------------------------------

			public class HtmlDelegate : WebViewClient
	        {
			    private HtmlCtrl _Parent;
			    
			    //---------------------------

	            public HtmlDelegate(HtmlCtrl parent)
	            {
	            	_Parent = parent;
	            }

				public override bool ShouldOverrideUrlLoading(WebView view, string url)
				{
					// Returning true cancels the navigation, so nothing loads while the control is
					// disabled or after its parent is disposed.
					if (_Parent._Parent == null || !_Parent._Parent.IsEnabled)
						return true;
					
					// Only URLs that do not begin with LoadedUrl go to the external viewer;
					// returning false lets the WebView load the rest itself.
					if (!url.StartsWith(_Parent.LoadedUrl) && !_Parent._Parent.NoExternal)
					{
						External.ShowUrl(url);
						return true;
					}
					return false;
				}
	            
				public override void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
				{
					if (_Parent._Parent == null)
						return;
					MessageBox.Show("Failed to open url", failingUrl + "\r\n" + description);
					// After an error on another address the content is loaded again from the data.
					if (failingUrl != _Parent.LoadedUrl)
						_Parent._Parent.Reload();
				}
	        }			
		}
	}
}
