/*
 * Holds the bindable state for an approval prompt, payment entry and a completion summary as
 * fields that the MVVM Toolkit source generator turns into public properties raising change
 * notifications. Several fields also notify dependent properties or a command, so one assignment
 * refreshes every binding derived from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class FloorViewModel : ObservableObject
{
	[ObservableProperty] private string _approveTitle = "";
	[ObservableProperty] private string _approveHint = "";
	[ObservableProperty] private string _selectedReason = "";
	[ObservableProperty] private string _approveNote = "";
	[ObservableProperty] private CashierRecord? _selectedApprover;
	[ObservableProperty] private string _approveMessage = "";
	[ObservableProperty] private string _approveNoteLabel = "";

	[ObservableProperty] private string _tipText = "";

	/// <summary>
	/// Toggling this also raises a change notification for ServiceLabel.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ServiceLabel))]
	private bool _showTip;

	[ObservableProperty] private string _amountText = "";

	/// <summary>
	/// Assigning a new key also notifies IsMobile, IsCash, IsCard, NeedsReference and MethodLabel,
	/// so views bound to them re-read their values; the key starts as "cash".
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsMobile))]
	[NotifyPropertyChangedFor(nameof(IsCash))]
	[NotifyPropertyChangedFor(nameof(IsCard))]
	[NotifyPropertyChangedFor(nameof(NeedsReference))]
	[NotifyPropertyChangedFor(nameof(MethodLabel))]
	private string _methodKey = "cash";

	[ObservableProperty] private string _selectedProvider = "";
	[ObservableProperty] private string _reference = "";
	[ObservableProperty] private string _payMessage = "";

	/// <summary>
	/// A change here makes TakePaymentCommand re-query whether it can execute, so its enabled state
	/// follows this flag.
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(TakePaymentCommand))]
	private bool _isComplete;

	[ObservableProperty] private string _doneTitle = "";
	[ObservableProperty] private string _doneDetail = "";
	[ObservableProperty] private string _printStatus = "";
	[ObservableProperty] private string _goodsText = "";
	[ObservableProperty] private string _serviceText = "";
	[ObservableProperty] private bool _hasService;
	[ObservableProperty] private string _payableText = "";
	[ObservableProperty] private string _paidText = "";
	[ObservableProperty] private string _remainingText = "";
	[ObservableProperty] private string _changeText = "";
	[ObservableProperty] private bool _hasChange;

	/// <summary>
	/// Setting this text also raises a change notification for HasInHouse.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasInHouse))]
	private string _inHouseText = "";

	[ObservableProperty] private string _menuCountText = "";
	[ObservableProperty] private bool _hasMoreMenu;

	[ObservableProperty] private string _doneReceipt = "";
	[ObservableProperty] private bool _isManageOpen;
	[ObservableProperty] private bool _isMenuBrowse;

	[ObservableProperty] private string _noteLineName = "";
}
