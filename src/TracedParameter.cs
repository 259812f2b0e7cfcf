using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Media;
using FENDALIO.ExcelWrappers;

using Color = System.Drawing.Color;
using Brush = System.Windows.Media.Brush;

namespace LanbeLio.Excel.Trace
{
	/// <summary>
	/// Represents the parameter within each function, which contains
	/// the text of the parameter and the optional Excel range
	/// that it refers to.
	/// </summary>
	public class TracedParameter : IDisposable, INotifyPropertyChanged
	{
		/// <summary>
		/// Creates a lightweight TracedParameter not initialized with any target range.
		/// This should only be used in contexts where creating a range would be too expensive
		/// (e.g., navigating ignition syntax).
		/// </summary>
		protected TracedParameter()
		{
		}

		public TracedParameter(Range targetRange)
		{
			// Null stays null. The clone is stored so that no caller-owned Excel object is kept.
			TargetRange = targetRange?.Clone(); // Don't keep a reference to the range, we don't want
			// to keep references to Excel objects around.
		}

		/// <summary>
		/// The 0-based character position in the doc content at which this parameter starts.
		/// </summary>
		public int StartPosition { get; set; }

		/// <summary>
		/// The length of the parameter text.
		/// </summary>
		public int Length { get; set; }

		/// <summary>
		/// The 0-based character position in the doc content at which
		/// the formula for this parameter's function starts.
		/// </summary>
		public int DocContentStartPosition { get; set; }

		/// <summary>
		/// Indicates if this parameter should be sorted before
		/// other parameters in the Trace dialog.
		/// </summary>
		public RangeSortOrder SortOrder { get; set; }

		/// <summary>
		/// The range in the workbook to which this parameter references.
		/// </summary>
		public virtual Range TargetRange { get; private set; }

		/// <summary>
		/// The result of the prompt for this parameter.
		/// </summary>
		public DialogResult? PromptResult { get; set; }

		/// <summary>
		/// The highlight color of this parameter's cell.
		/// </summary>
		public Color HighlightColor
		{
			get { return _highlightColor; }
			set { _highlightColor = value; }
		}

		private Color _highlightColor = System.Drawing.Color.Black;

		/// <summary>
		/// This returns a SolidColorBrush based on the HighlightColor property,
		/// which is used in the WPF UI. This will remove once we've fully switched
		/// away from System.Windows.Forms.
		/// </summary>
		public Brush HighlightBrush
		{
			get
			{
				// A new brush is built on each read from the stored color; setting HighlightColor
				// changes later reads only.
				return new SolidColorBrush(System.Windows.Media.Color.FromArgb(_highlightColor.A, _highlightColor.R,
					_highlightColor.G, _highlightColor.B));
			}
			set
			{
				var brush = value as SolidColorBrush;
				// Only solid brushes can be stored as one color; other brushes are ignored and the
				// color is unchanged.
				if (brush == null) return;
				var color = brush.Color;
				_highlightColor = Color.FromArgb(color.A, color.R, color.G, color.B);
			}
		}

		/// <summary>
		/// Indicates if the text of this parameter should be drawn highlighted.
		/// </summary>
		public bool ShouldDrawRunSelected { get; set; }

		/// <summary>
		/// Indicates if this parameter references a location outside of the current workbook.
		/// </summary>
		public virtual bool IsRemote
		{
			get { return false; }
		}

		/// <summary>
		/// An IEqualityComparer for Text that can be used for sorting,
		/// for Linq methods that accept an IEqualityComparer, and so on.
		/// </summary>
		public static IEqualityComparer<TracedParameter> TextComparer
		{
			get { return s_textComparer; }
		}

		private static readonly IEqualityComparer<TracedParameter> s_textComparer = new TextComparerImpl();

		/// <summary>
		/// The text that was used to reference a range.
		/// </summary>
		public string Text
		{
			get { return _text; }
			set
			{
				// PropertyChanged is raised on every set, including when the same value is
				// assigned again.
				_text = value; 
				OnPropertyChanged("Text");
			}
		}

		private string _text;

		/// <summary>
		/// Returns string representation of the class.
		/// </summary>
		public override string ToString()
		{
			return Text;
		}

		public virtual void Dispose()
		{
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		private class TextComparerImpl : IEqualityComparer<TracedParameter>
		{
			#region IEqualityComparer<TracedParameter> Members

			public bool Equals(TracedParameter x, TracedParameter y)
			{
				// A null on either side is never equal, even when both are null.
				if (x == null || y == null) return false;
				// Parameters are checked for equality because the same range can be referenced multiple
				// ways in a cell's formula e.g. =Disc("Gov. Price", "Gov. Price") 
				return x.Text == y.Text;
			}

			public int GetHashCode(TracedParameter obj)
			{
				// Throws if Text is null; parameters put in hashed collections with this comparer
				// need Text set.
				return obj.Text.GetHashCode();
			}

			#endregion
		}
	}
}
