/*
 * Lists the tokens the agent reports, filters them by search text, and lets the user scan, test
 * and set the alias and description of the selected token through named agent calls. Every fresh
 * list goes through SetTokens, which stores it in _all, refills Tokens through the filter and
 * restores the selection by id. Selecting a token copies its alias, description and last test into
 * the editable fields, which the save command sends back before reloading. Loading also fills
 * RecentOperations from the agent's activity log.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>Token management. A token keeps its id when it is removed and reinserted.</summary>
public sealed partial class TokensViewModel : PageViewModel
{
	private readonly IAgentControlClient _agent;
	private readonly INotificationService _notifications;
	/// <summary>
	/// The unfiltered list from the last accepted reply; Tokens is always rebuilt from it, so a
	/// search never loses tokens.
	/// </summary>
	private List<TokenDto> _all = [];

	/// <summary>The listed tokens, after the search.</summary>
	public ObservableCollection<TokenDto> Tokens { get; } = [];
	public ObservableCollection<ActivityEntryDto> RecentOperations { get; } = [];

	[ObservableProperty] private string _searchText = string.Empty;

	[NotifyPropertyChangedFor(nameof(HasSelection))] [ObservableProperty] private TokenDto? _selectedToken;

	[ObservableProperty] private string _aliasText = string.Empty;
	[ObservableProperty] private string _descriptionText = string.Empty;

	/// <summary>The latest test result, shown in the inspector.</summary>
	[ObservableProperty] private TokenTestResultDto? _lastTest;

	public bool HasSelection => SelectedToken is not null;

	[ObservableProperty] private bool _isScanning;

	public TokensViewModel(IAgentControlClient agent, INotificationService notifications)
	{
		_agent = agent;
		_notifications = notifications;
	}

	public override string Title => "Token Management";
	public override string Subtitle => "Tokens seen by the agent. Ids stay the same when a token is removed and reinserted.";

	protected override Task OnActivatedAsync(CancellationToken ct) => LoadAsync(ct);

	[RelayCommand]
	private async Task RefreshAsync(CancellationToken ct)
	{
		using var linked = Link(ct);
		await RunAsync(LoadAsync, linked.Token);
	}

	[RelayCommand]
	private async Task ScanAsync(CancellationToken ct)
	{
		using var linked = Link(ct);
		try
		{
			// Reset in finally, so the scanning flag clears even when the call throws or is
			// cancelled.
			IsScanning = true;
			await RunAsync(async token =>
			{
				var result = await _agent.CallAsync<List<TokenDto>>("tokens.scan", null, token);
				if (!Accept(result)) return;
				SetTokens(result.Value);
				// The message counts only tokens whose Presence is Present, not every token the
				// scan returned.
				_notifications.Show(ToastKind.Success, "Scan finished", $"{result.Value.Count(t => t.Presence == TokenPresence.Present)} token(s) attached.");
			}, linked.Token);
		}
		finally
		{
			IsScanning = false;
		}
	}

	[RelayCommand]
	private async Task TestAsync(CancellationToken ct)
	{
		// Captured before the await, so changing the selection mid-call does not change which
		// token id is tested.
		var token = SelectedToken;
		if (token is null) return;
		using var linked = Link(ct);
		await RunAsync(async c =>
		{
			var result = await _agent.CallAsync<TokenTestResultDto>("tokens.test", new TokenTestRequest(token.Id), c);
			if (!Accept(result)) return;
			LastTest = result.Value;
			_notifications.Show(result.Value.Succeeded ? ToastKind.Success : ToastKind.Warning, "Token test", result.Value.Summary);
		}, linked.Token);
	}

	[RelayCommand]
	private async Task SaveAliasAsync(CancellationToken ct)
	{
		var token = SelectedToken;
		if (token is null) return;
		using var linked = Link(ct);
		await RunAsync(async c =>
		{
			var result = await _agent.CallAsync<OperationResultDto>("tokens.setAlias", new TokenAliasRequest(token.Id, AliasText, DescriptionText), c);
			if (!Accept(result)) return;
			_notifications.Show(ToastKind.Success, "Saved", result.Value.Message);
			// Reloads so the list and the fields show the alias and description as the agent now
			// stores them.
			await LoadAsync(c);
		}, linked.Token);
	}

	internal async Task LoadAsync(CancellationToken ct)
	{
		var tokens = await _agent.CallAsync<List<TokenDto>>("tokens.list", null, ct);
		// A token list that arrives after cancellation is dropped rather than applied.
		ct.ThrowIfCancellationRequested();
		if (Accept(tokens)) SetTokens(tokens.Value);

		// The operation log, limited to the client token operations.
		var recent = await _agent.CallAsync<List<ActivityEntryDto>>("activity.recent", new RecentRequest(200, 0), ct);
		// A reply that arrives after cancellation is dropped, as the token list's is.
		ct.ThrowIfCancellationRequested();
		// A reply with no value leaves the previous operations in place.
		if (recent.Value is not null)
		{
			// Reverse then Take(20) keeps the last 20 matching entries of the reply, in reversed
			// order: with 50 matches, entries 50 down to 31.
			var operations = recent.Value.Where(e => e.Kind is ActivityKind.ClientCalled or ActivityKind.ClientRefused).Reverse().Take(20);
			DashboardViewModel.Replace(RecentOperations, operations);
		}
	}

	private void SetTokens(List<TokenDto> tokens)
	{
		// The id is taken before the list changes, so the selection is found again by Id even if
		// the reloaded list holds new instances.
		var selectedId = SelectedToken?.Id;
		_all = tokens;
		ApplyFilter();
		// Falls back to the first listed token, or to null when the filter matches nothing.
		SelectedToken = Tokens.FirstOrDefault(t => t.Id == selectedId) ?? Tokens.FirstOrDefault();
	}

	partial void OnSearchTextChanged(string value) => ApplyFilter();

	partial void OnSelectedTokenChanged(TokenDto? value)
	{
		AliasText = value?.Alias ?? string.Empty;
		DescriptionText = value?.Description ?? string.Empty;
		LastTest = value?.LastTest;
	}

	private void ApplyFilter()
	{
		// A term that is empty or only whitespace shows every token.
		var term = SearchText.Trim();
		DashboardViewModel.Replace(Tokens, string.IsNullOrEmpty(term) ? _all : _all.Where(t => Matches(t, term)));
	}

	/// <summary>A token matches when any of its texts or taxpayer ids contains the term, ignoring case.</summary>
	internal static bool Matches(TokenDto token, string term)
	{
		// Null fields and null taxpayer ids are skipped, because the null-conditional call yields
		// null, which is not true.
		return new[] { token.Label, token.SerialNumber, token.Alias, token.Description, token.Manufacturer, token.Model, token.Provider }
			.Concat(token.TaxpayerIds)
			.Any(v => v?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
	}
}
