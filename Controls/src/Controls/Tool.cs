/*
 * Base for drawing tools: it holds the tool's icon and tracks one stroke from start to finish.
 * Start creates an instance of DrawingType through reflection with the start point, colours, width
 * and font size. Move updates the last point and turns IsDrawing on once the pointer has moved
 * DrawingDelta from the start on either axis. End records the final point and marks the stroke
 * finished, and Finish or Cancel clear it. OnActivate and OnDeactivate record whether the tool is
 * the selected one.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using Path = System.IO.Path;

namespace Controls
	{
	public abstract class Tool
		{
		/// <summary>
		/// One shape running from StartPos to LastPos; subclasses draw it.
		/// </summary>
		public abstract class Drawing
			{
			public Point StartPos
				{
				get;
				protected set;
				}
			public Point LastPos
				{
				get;
				protected set;
				}
			public Color Foreground
				{
				get;
				protected set;
				}
			public Color Background
				{
				get;
				protected set;
				}
			public int Width
				{
				get;
				protected set;
				}
			public int Fontsize
				{
				get;
				protected set;
				}

			protected Drawing(Point start, Color foreground, Color background, int width, int fontsize)
				{
				StartPos = start;
				LastPos = start;
				Foreground = foreground;
				Background = background;
				// Widths below 1 are raised to 1.
				Width = Math.Max(width, 1);
				Fontsize = fontsize;
				}

			public virtual void Move(Point pos)
				{
				LastPos = pos;
				}

			/// <summary>
			/// Sorts the corners so dragging up or left still gives a proper rectangle, for example
			/// a start of (10,20) and a last point of (4,30) give left 4, top 20, right 10, bottom
			/// 30.
			/// </summary>
			public Rect BoundingRect()
				{
				Point upperleft = new Point(Math.Min(StartPos.X, LastPos.X), Math.Min(StartPos.Y, LastPos.Y));
				System.Drawing.Size size = new System.Drawing.Size(Math.Abs(LastPos.X - StartPos.X), Math.Abs(LastPos.Y - StartPos.Y));

				return new Rect(upperleft.X, upperleft.Y, upperleft.X + size.Width, upperleft.Y + size.Height);
				}

			public abstract void Draw(Canvas canvas);
			}

		/// <summary>
		/// Pixel distance on either axis before a stroke counts as drawing.
		/// </summary>
		private const float DrawingDelta = 4.0f;

		public Bitmap Image
			{
			get;
			private set;
			}

		public bool IsStarted
			{
			// True from Start, when a DrawingType is set, until Finish.
			get { return (Active != null); }
			}
		public bool IsDrawing
			{
			get;
			protected set;
			}
		public bool IsFinished
			{
			get;
			protected set;
			}

		public Drawing Active
			{
			get;
			protected set;
			}

		public bool IsActive
			{
			get;
			private set;
			}

		/// <summary>
		/// The type needs a public constructor taking (Point, Color, Color, int, int); while it is
		/// null, Start creates nothing.
		/// </summary>
		protected System.Type DrawingType;

		protected Tool(Bitmap image)
			{
			Image = image;
			}

		public virtual void Start(Point pos, Color foreground, Color background, int width, int fontsize)
			{
			IsDrawing = false;
			IsFinished = false;

			if ( DrawingType != null )
				{
				// Activator.CreateInstance matches a public constructor against these five
				// arguments in this order.
				Active = (Drawing)Activator.CreateInstance(DrawingType, new object[] { pos, foreground, background, width, fontsize });
				}
			}

		public virtual bool Move(Point pos)
			{
			// A move to the same point is ignored and returns false. From a start of (0,0), a move
			// to (3,3) does not start drawing, but (4,1) does.
			if ( Active != null && !pos.Equals(Active.LastPos) )
				{
				Active.Move(pos);

				if ( !IsDrawing )
					{
					// In case moves are short...
					if ( Math.Abs(Active.StartPos.X - Active.LastPos.X) >= DrawingDelta || Math.Abs(Active.StartPos.Y - Active.LastPos.Y) >= DrawingDelta )
						{
						IsDrawing = true;
						}
					}

				return true;
				}
			return false;
			}

		public virtual void End(Point pos)
			{
			// Sets the finished flags even when there is no Active drawing.
			if ( Active != null && !pos.Equals(Active.LastPos) )
				{
				Active.Move(pos);
				}

			IsDrawing = false;
			IsFinished = true;
			}

		public virtual void Finish()
			{
			// Drops the drawing and resets both flags, so IsStarted turns false.
			Active = null;
			IsDrawing = false;
			IsFinished = false;
			}

		public virtual void Cancel()
			{
			Finish();
			}

		public virtual void OnActivate()
			{
			IsActive = true;
			}

		public virtual void OnDeactivate()
			{
			IsActive = false;
			}

		public virtual void OnLayout(ViewGroup window)
			{
			}
		}
	}
