/*
 * Asks which page a new page goes next to and whether it goes after or before that page, accepting
 * only page numbers from 1 to the document's page count. The constructor sets the count on the
 * static validation rule, and the OK state comes from scanning the dialog's visual tree for
 * validation errors each time the text changes. Keyboard handling keeps Tab on the two buttons and
 * makes Return and Escape act on them.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuaroTro
{
	public class PageIndexRule : ValidationRule
	{
		/// <summary>
		/// Static and so shared by every rule instance; the dialog constructor must set it before
		/// validation runs.
		/// </summary>
		public static int PageCount { get; set; }
		public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
		{
			string? str = value as string;
			if (string.IsNullOrEmpty(str))
			{
				return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
			}
			try
			{
				// With PageCount 5, "3" passes, "0" and "6" fail, and "abc" or a number too large
				// for int throws into the catch and fails.
				int i = int.Parse(str);
				if(i <= 0)
				{
					return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
				}
				if (i > PageCount)
				{
					return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
				}
				return ValidationResult.ValidResult;
			}
			catch (Exception)
			{
				return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
			}
		}
	}

	/// <summary>
	/// InputInsertPageDialog.xaml 的交互逻辑
	/// </summary>
	public partial class InputInsertPageDialog : Window, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;
		protected void OnPropertyChanged(string? name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		public InputInsertPageDialog(string fileName, int page_count)
		{
			InitializeComponent();
			// Defaults to the last page with IsAfter true; the text box gets the value directly
			// since DataContext is set only at the end.
			PageIndex = page_count;
			PageIndexBox.Text = PageIndex.ToString();
			Loaded += InputInsertPageDialog_Loaded;
			PageCount = page_count;
			PageIndexRule.PageCount = page_count;
			IsAfter = true;
			DataContext = this;
		}

		private void InputInsertPageDialog_Loaded(object? sender, RoutedEventArgs e)
		{
			// Deferred to Input priority so focus is set after the window finishes loading; OK
			// gets it only if no validation error disabled it.
			Dispatcher.BeginInvoke((Action)delegate
			{
				Activate();
				FocusButton(OkButton.IsEnabled ? OkButton : CancelButton);
			}, DispatcherPriority.Input);
		}

		private void InputInsertPageDialog_PreviewKeyDown(object? sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				InsertCancel(CancelButton, new RoutedEventArgs());
				return;
			}
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				// Return on the focused Cancel button cancels; otherwise it confirms only when OK
				// is enabled.
				if (Keyboard.FocusedElement == CancelButton)
				{
					InsertCancel(CancelButton, new RoutedEventArgs());
					return;
				}

				if (OkButton.IsEnabled)
				{
					InsertOk(OkButton, new RoutedEventArgs());
				}
				return;
			}

			// Tab never reaches the text box: focus moves between the two buttons, and Shift
			// matters only when neither button has focus.
			if (e.Key == Key.Tab)
			{
				e.Handled = true;
				bool preferCancel = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
				if (Keyboard.FocusedElement == OkButton)
				{
					FocusButton(CancelButton);
					return;
				}
				if (Keyboard.FocusedElement == CancelButton)
				{
					FocusButton(OkButton.IsEnabled ? OkButton : CancelButton);
					return;
				}
				FocusButton(preferCancel ? CancelButton : OkButton);
			}
		}

		private static void FocusButton(Button button)
		{
			button.Focus();
			Keyboard.Focus(button);
		}

		public int PageIndex { get; set; }

		public bool IsAfter { get; set; }

		public int PageCount { get; private set; }

		private void InsertOk(object? sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes a window shown with ShowDialog and gives that value to
			// the caller.
			base.DialogResult = true;
		}

		private void InsertCancel(object? sender, RoutedEventArgs e)
		{
			base.DialogResult = false;
		}

		/// <summary>
		/// Depth-first: false as soon as the element or any visual descendant has a validation
		/// error; a null parent counts as valid.
		/// </summary>
		public static bool IsValid(DependencyObject? parent)
		{
			if (parent == null)
			{
				return true;
			}
			if (Validation.GetHasError(parent))
			{
				return false;
			}
			int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childrenCount; i++)
			{
				if (!InputInsertPageDialog.IsValid(VisualTreeHelper.GetChild(parent, i)))
				{
					return false;
				}
			}
			return true;
		}

		public bool isOkEnable
		{
			get
			{
				return InputInsertPageDialog.IsValid(this);
			}
		}

		private void PageIndexChanged(object? sender, TextChangedEventArgs e)
		{
			// A null name makes bindings re-read isOkEnable after each edit.
			this.OnPropertyChanged(null);
		}
	}
}
