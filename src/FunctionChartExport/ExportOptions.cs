/*
 * Holds export settings as plain mutable properties over private fields with preset defaults. No
 * setter validates or cross-checks values, and WithFormat makes a variant that differs only in
 * Format.
 */
namespace FunctionChartExport {

	/// <summary>
	/// Represents the export options.
	/// </summary>
	public class ExportOptions {
		/// <summary>
		/// Fields without initializers start false; the rest start visible, enabled, with update
		/// mode "Update", headers shown, retry allowed and format "xml".
		/// </summary>
		private bool _isActive;
		private bool _isVisible = true;
		private bool _isEnabled = true;
		private string _updateMode = "Update";
		private bool _showHeaders = true;
		private bool _allowRetry = true;
		private string _format = "xml";
		private bool _isDirty;

		public bool IsActive {
			get { return _isActive; }
			set { _isActive = value; }
		}

		public bool IsVisible {
			get { return _isVisible; }
			set { _isVisible = value; }
		}

		public bool IsEnabled {
			get { return _isEnabled; }
			set { _isEnabled = value; }
		}

		public string UpdateMode {
			get { return _updateMode; }
			set { _updateMode = value; }
		}

		public bool ShowHeaders {
			get { return _showHeaders; }
			set { _showHeaders = value; }
		}

		public bool AllowRetry {
			get { return _allowRetry; }
			set { _allowRetry = value; }
		}

		public string Format {
			get { return _format; }
			set { _format = value; }
		}

		public bool IsDirty {
			get { return _isDirty; }
			set { _isDirty = value; }
		}

		/// <summary>
		/// Returns a shallow copy of the <see cref="ExportOptions"/> instance with
		/// <see cref="Format"/> set to the specified value.
		/// </summary>
		public ExportOptions WithFormat(string format) {
			// Every field is a bool or an immutable string, so the clone shares nothing mutable
			// with the original. IsDirty and every other setting carry over unchanged.
			ExportOptions copy = (ExportOptions)MemberwiseClone();
			copy.Format = format;
			return copy;
		}
	}
}
