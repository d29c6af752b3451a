using System.Drawing;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.XtraSplashScreen;

namespace Elledex.Module.Win.Forms;

/// <summary>
/// Wait form shown over its parent form, placed relative to the parent's bounds.
/// </summary>
internal sealed class WaitForm : IDisposable
{
	/// <summary>
	/// Minimum client size of the wait view. It is also used to place the form before its real size
	/// is known.
	/// </summary>
	private const int MinWidth = 500;
	private const int MinHeight = 130;
	private const double TopFraction = 0.33;

	private readonly SplashScreenManager manager;
	private bool shown;

	/// <summary>Number of wait forms currently shown by this class.</summary>
	private static int shownCount;

	/// <summary>True while any wait form of this class is shown.</summary>
	public static bool WaitFormActive => System.Threading.Volatile.Read(ref shownCount) > 0;

	/// <summary>
	/// Creates a wait form over the active form and sets its caption and description; the caller
	/// disposes it.
	/// </summary>
	public static WaitForm ShowWaitForm3(string caption, string description = "", bool visible = true)
	{
		var waitForm = new WaitForm(ResolveOwner(null));
		waitForm.SetText(caption, description, visible);
		return waitForm;
	}

    public WaitForm(Frame frame) : this(ResolveOwner(frame)) { }
	public WaitForm(Control ownerControl)
	{
		var ownerForm = ownerControl?.FindForm();
		// If the control is on no form, use the control itself when it is a form, and otherwise
		// the active form.
		ownerForm ??= ownerControl as Form ?? Form.ActiveForm;
		if (ownerForm is null)
		{
			// Without an owner there is no manager; all calls become no-ops.
			return;
		}
		try
		{
			// If creation throws, manager stays null and every public method does nothing.
			manager = CreateManager(ownerForm);
		}
		catch
		{
			// Theming/handle timing: must never bring the progress display down.
		}
	}

	private static SplashScreenManager CreateManager(Form parentForm)
	{
		if (parentForm.WindowState == FormWindowState.Minimized)
		{
			// A minimized parent has no usable bounds: use the default placement.
			return new SplashScreenManager(parentForm, typeof(WaitFormView), true, true);
		}

		var bounds = parentForm.Bounds;
		var working = Screen.FromControl(parentForm).WorkingArea;

		// Centered horizontally on the parent and clamped so a MinWidth-wide form stays in the
		// working area. Example: Left 100 and Width 800 give x = 100 + 150 = 250. Math.Max keeps
		// the upper bound at or above working.Left, because Math.Clamp throws when max < min.
		int x = Math.Clamp(
			bounds.Left + ((bounds.Width - MinWidth) / 2),
			working.Left, Math.Max(working.Left, working.Right - MinWidth));
		// Vertically at TopFraction of the parent's height, clamped to the working area.
		int y = Math.Clamp(
			bounds.Top + (int)(bounds.Height * TopFraction) - (MinHeight / 2),
			working.Top, Math.Max(working.Top, working.Bottom - MinHeight));

		return new SplashScreenManager(
			parentForm,
			typeof(WaitFormView),
			true,
			true,
			SplashFormStartPosition.Manual,
			new Point(x, y));
	}

    public void Show()
	{
		// Returns early only while the form is actually visible, so a form closed elsewhere is
		// shown again.
		if ((shown && manager.IsSplashFormVisible) || manager is null)
		{
			return;
		}
		try
		{
			manager.ShowWaitForm();
			// Set only after ShowWaitForm succeeds, so a failed show is tried again on the next
			// call.
			if (!shown)
			{
				System.Threading.Interlocked.Increment(ref shownCount);
			}
			shown = true;
		}
		catch
		{
			// Theming/handle timing: must never disturb the caller.
		}
	}

	public void SetText(string caption, string description = "", bool visible = true)
	{
		if (manager is null)
		{
			return;
		}
		if (visible)
		{
			// The form is shown first so caption and description go to a visible form.
			if (!shown || !manager.IsSplashFormVisible)
			{
				Show();
			}
			try
			{
				manager.SetWaitFormCaption(caption);
				manager.SetWaitFormDescription(description ?? "");
			}
			catch
			{
			}
		}
		else if (shown && manager.IsSplashFormVisible)
		{
			try
			{
				// Hiding leaves shown set. A later SetText with visible shows the form again, and
				// Close still runs.
				manager.CloseWaitForm();
			}
			catch
			{
			}
		}
	}

	public void Close()
	{
		if (!shown || manager is null)
		{
			return;
		}
		try
		{
			manager.CloseWaitForm();
		}
		catch
		{
		}
		// Reset even when closing throws, so the next Show starts fresh.
		shown = false;
		System.Threading.Interlocked.Decrement(ref shownCount);
	}

	/// <summary>
	/// A second Dispose or a Dispose after Close does nothing, because shown is then false.
	/// </summary>
	public void Dispose() => Close();

	private static Control ResolveOwner(Frame frame)
	{
		// Prefer the frame's own template, then the active form, then any open form.
		if (frame?.Template is Control template)
		{
			return template;
		}
		if (Form.ActiveForm is { } active)
		{
			return active;
		}
		// Returns the first open form, if there is one.
		foreach (Form form in Application.OpenForms)
		{
			return form;
		}
		return null;
	}

	/// <summary>
	/// Wait form view with a docked, content-sized progress panel; the form follows
	/// caption/description changes up to <see cref="MaxWidth"/>.
	/// </summary>
	private sealed class WaitFormView : DevExpress.XtraWaitForm.WaitForm
	{
		private const int MaxWidth = 1200;

		private readonly DevExpress.XtraWaitForm.ProgressPanel progressPanel;

		public WaitFormView()
		{
			progressPanel = new DevExpress.XtraWaitForm.ProgressPanel
			{
				Dock = DockStyle.Fill,
				AutoWidth = true,
				AutoHeight = true,
				Caption = "Bitte warten",
				Description = "Wird verarbeitet…"
			};
			Controls.Add(progressPanel);
			// Starts at the minimum size; FitToContent enlarges it as the texts change.
			ClientSize = new Size(MinWidth, MinHeight);
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterParent;
		}

		public override void SetCaption(string caption)
		{
			progressPanel.Caption = caption;
			FitToContent();
		}

		public override void SetDescription(string description)
		{
			progressPanel.Description = description;
			FitToContent();
		}

		private void FitToContent()
		{
			// Example: a preferred size of 1500x130 gives 1200x130, and 300x90 gives 500x130.
			var preferred = progressPanel.PreferredSize;
			var target = new Size(
				Math.Clamp(preferred.Width, MinWidth, MaxWidth),
				Math.Max(preferred.Height, MinHeight));
			if (target == ClientSize)
			{
				return;
			}
			// Keep the form centered on its current spot instead of growing asymmetrically.
			var bounds = Bounds;
			// Bounds were taken before resizing, so the new location keeps the old center.
			ClientSize = target;
			Location = new Point(
				bounds.X + ((bounds.Width - Width) / 2),
				bounds.Y + ((bounds.Height - Height) / 2));
		}

		/// <summary>
		/// No commands are handled.
		/// </summary>
		public override void ProcessCommand(Enum cmd, object arg)
		{
		}
	}
}
