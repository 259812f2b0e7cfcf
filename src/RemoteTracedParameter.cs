using System;
using System.Runtime.InteropServices;
using FENDALIO.ExcelWrappers;
using FENDALIO.ExcelWrappers.AddressParser;
using FENDALIO.Interfaces;
using FENDALIO.Logging;
using FENDALIO.Notification.ToastNotification;
using FENDALIO.OfficeAutomation;
using MITEZA.Automators;

using Workbook = FENDALIO.ExcelWrappers.Workbook;
using Worksheet = FENDALIO.ExcelWrappers.Worksheet;
using RangeReference = FENDALIO.ExcelWrappers.AddressParser.RangeReference;
using AddressParseTokens = FENDALIO.ExcelWrappers.AddressParser.AddressParseTokens;

namespace LanbeLio.Excel.Trace
{
	/// <summary>
	/// Refers to a cell or range in another workbook file, opened through the foreground Excel
	/// automator on first access to TargetRange.
	/// </summary>
	public class RemoteTracedParameter : TracedParameter
	{
		private string _addr;
		private readonly string _workbookPath;

		private Workbook _wb;
		/// <summary>
		/// True while Text has had its workbook path stripped; RemovePath uses it to decide whether
		/// to restore _origText.
		/// </summary>
		private bool _pathRemoved;
		private string _origText;

		/// <summary>
		/// The range that the trace is pointed to
		/// </summary>
		/// <returns>The range that the trace is pointed to or null if the range isn't valid</returns>
		public override Range TargetRange
		{
			get
			{
				try
				{
					//if a range hasn't been selected, just reload the same selection.
					if (_wb == null)
					{
						GetWorkbookFromAutomator();
					}
					// A cached range is returned only while reading MergeCells still works; a
					// range whose link broke throws instead.
					if (_range != null && _range.MergeCells.HasValue)
					{
						return _range;
					}
				}
				catch (COMException ex)
				{
					// An "object required" COM error means the cached workbook or range is gone,
					// so the file is reopened and the range resolved again once.
					if (ObjectRequiredError == ex.ErrorCode)
					{
						RetryOpen();
						return _range;
					}
					else
					{
						// Any other COM error goes to the caller unchanged.
						throw;
					}
				}
				return _range;
			}
		}

		/// <summary>
		/// The path of the file this trace references
		/// </summary>
		/// <returns>A file path like C:\Users\Username\Documents\Stocks.xlsx</returns>
		public string WorkbookPath
		{
			get { return _workbookPath; }
		}

		private Range _range;

		/// <summary>
		/// Whether or not this trace references a file outside of the current workbook.
		/// (Most traces reference the current workbook, but some, like indicators, allow you
		/// to pull data from other places. This property specifies whether or not this is one of those.)
		/// </summary>
		/// <returns>
		/// True if this trace references a cell outside of the current workbook.
		/// </returns>
		public override bool IsRemote
		{
			get { return true; }
		}

		/// <summary>
		/// Initialize the remote parameter with the address and workbook.
		/// </summary>
		/// <param name="addr">The address of the remote parameter to resolve, e.g. 'Revenue[IQ_FY]'</param>
		/// <param name="workbookPath">The path of the workbook the remote parameter is within.</param>
		public RemoteTracedParameter(string addr, string workbookPath)
		{
			_addr = addr;
			_workbookPath = workbookPath;
			// Cache object so we only have to enumerate running processes once.
			var cache = OpenExcelApplicationCache.Instance;
			cache.BuildCache();
			try
			{
				// When the file is already open in a running Excel, the reference is treated as
				// path-stripped from the start.
				_pathRemoved = cache.IsFileOpen(workbookPath);
			}
			finally
			{
				// The cache is released even if the lookup throws, so the process list is not
				// held.
				cache.ReleaseCache();
			}
		}

		public void SetOrigText(string text)
		{
			RangeReference firstRef, secondRef;
			AddressParseTokens tokens;
			AddressParser.TryExtractElements(text, out firstRef, out secondRef, out tokens);
			
			var addr = AddressParser.CustomRemoveWorkbookName(text, tokens);
			// Only the first text is kept, so later calls cannot replace the value RemovePath
			// restores.
			if (_origText == null) _origText = text;
		}

		public void RetryOpen()
		{
			// Clearing _wb first makes the next TargetRange read resolve again if this attempt
			// also fails.
			_wb = null;
			GetWorkbookFromAutomator();
		}

		public void RemovePath(string wbClosing)
		{
			var open = false;
			// The workbook being closed counts as not open, so its references get their full path
			// back before it goes away.
			if (wbClosing == null || !wbClosing.Equals(_workbookPath, StringComparison.CurrentCultureIgnoreCase))
			{
				// Cache object so we only have to enumerate running processes once.
				var cache = OpenExcelApplicationCache.Instance;
				cache.BuildCache();
				try
				{
					open = cache.IsFileOpen(_workbookPath);
				}
				finally
				{
					cache.ReleaseCache();
				}
			}

			// Path is restored whenever the file is closed (a no-op unless it was stripped);
			// otherwise it is stripped now.
			if (!open)
			{
				Text = _origText;
				_addr = _origText;
				_pathRemoved = false;
				return;
			}

			_pathRemoved = true;
			// Strip out the workbook path from a workbook reference:
			// '[some/path.xls]Sheet1'!A2 becomes Sheet1!A2
			RangeReference firstRef, secondRef;
			AddressParseTokens tokens;
			var matched = AddressParser.TryExtractElements(Text, out firstRef, out secondRef, out tokens);
			var addr = AddressParser.CustomRemoveWorkbookName(Text, tokens);
			// If the text does not parse as a reference, Text stays as it was, though _pathRemoved
			// is already true.
			if (!matched || tokens == null) return;
			Text = addr;
			_addr = addr;
		}

		/// <summary>
		/// COM "object required" error, seen when a held Excel object no longer exists.
		/// </summary>
		private const int ObjectRequiredError = unchecked((int)0x800A01A8);

		/// <summary>
		/// Generic Excel application error; treated as an unresolvable address and not logged.
		/// </summary>
		internal const int ExcelApplicationError = unchecked((int)0x800A03EC);

		/// <summary>
		/// Nothing needed here since we don't track the remote wb
		/// </summary>
		public void LeaveWorkbookOpen()
		{
		}

		/// <summary>
		/// Opens a reference to the specified workbook in the current application.
		/// </summary>
		/// <returns>The opened workbook, or null if it could not be opened.</returns>
		private Workbook OpenRemoteWorkbook()
		{
			Workbook workbook = null;
			try
			{
				var wbAutomator = ForegroundExcelComAutomator.GetFromContext();
				workbook = wbAutomator.GetOrOpenFile(_workbookPath, false);
			}
			catch (COMException)
			{
				ToastNotificationManager.Instance.Show(
					$"'{_workbookPath}' could not be found. Check the spelling of the file name, and verify the location is correct.",
					ToastNotificationType.Danger);
			}
			catch (Exception ex)
			{
				Logger.Default.Error(ex);
			}
			return workbook;
		}

		private void GetWorkbookFromAutomator()
		{
			_wb = OpenRemoteWorkbook();
			if (_wb == null) return;
			// Important to keep app context - at least until range is cloned - so we don't garbage collect SourceWb.
			using (var app = _wb.Application)
			{
				try
				{
					//Check if this is a named range or ticker range
					_range = app.EvaluateAsRange(_addr);

					if (_range == null)
					{
						//Check if the ticker is actually a valid range
						app.TryParseAsRange(_addr, out _range);
					}

					RangeReference firstRef, secondRef;
					AddressParseTokens tokens;
					if (_range == null)
					{
						var tokensMatched = AddressParser.TryExtractElements(_addr, out firstRef,
							out secondRef, out tokens);
						// Manual parsing needs a sheet name, because the range is looked up
						// through that sheet of _wb.
						if (tokensMatched && firstRef != null &&
						    !string.IsNullOrEmpty(firstRef.Worksheet))
						{
							// A single reference gives one cell; a pair such as A1:B5 gives the
							// range spanning both corners.
							if (secondRef == null)
							{
								using (var sheet = _wb.Worksheets[firstRef.Worksheet])
								{
									_range = sheet.GetRange($"{firstRef.Col}{firstRef.Row}");
								}
							}
							else
							{
								using (var sheet = _wb.Worksheets[firstRef.Worksheet])
								using (var first = sheet.GetRange($"{firstRef.Col}{firstRef.Row}"))
								using (var second = sheet.GetRange($"{secondRef.Col}{secondRef.Row}"))
								{
									_range = sheet.GetRange(first, second);
								}
							}
						}
					}
				}
				catch (COMException ex)
				{
					// Leaves _range null, so TargetRange returns null for an address that cannot
					// be found.
					if (ex.ErrorCode == ExcelApplicationError) return;
					Logger.Default.Error(ex);
				}
			}
		}
	}
}
