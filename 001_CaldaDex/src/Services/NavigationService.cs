/*
 * Keeps the app's current page and window title, plus a back stack of earlier pages, and raises
 * events so the shell can rebind its content, title, back button and refresh button. NavigateTo
 * pushes the page being left. NavigateToMainPage empties the stack, and GoBack pops a page and
 * rebuilds its title from the page's type, because titles are not kept on the stack. A separate
 * flow origin remembers one page and title that NavigateToFlowOrigin returns to, which ends a
 * multi-page flow and empties the stack.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.Import;

namespace CaldaDex.Services;

public class NavigationService : INavigationService
{
    private readonly ILogger<NavigationService>? _logger;
    /// <summary>
    /// Holds only pages, not the titles they were shown with, so GoBack has to work the title out
    /// again from the page type.
    /// </summary>
    private readonly Stack<ViewModelBase> _navigationStack = new();
    /// <summary>
    /// Set by SetFlowOrigin together with the title field; NavigateToFlowOrigin returns here only
    /// when both are non-null.
    /// </summary>
    private ViewModelBase? _flowOrigin = null;
    private string? _flowOriginTitle = null;

    public event EventHandler<ViewModelBase>? CurrentPageChanged;
    public event EventHandler<string>? TitleChanged;
    public event EventHandler<bool>? CanGoBackChanged;
    public event EventHandler<bool>? HideRefreshChanged;

    private ViewModelBase? _currentPage;
    private string _title = "BrileVo Desktop Manager";

    public ViewModelBase? CurrentPage
    {
        get => _currentPage;
        // Raises events only when the value actually differs, so assigning the current page again
        // is silent. Back and refresh state are re-announced here because both are read from the
        // current page.
        private set
        {
            if (_currentPage != value)
            {
                _currentPage = value;
                CurrentPageChanged?.Invoke(this, value!);
                OnCanGoBackChanged();
                OnHideRefreshChanged();
            }
        }
    }

    /// <summary>
    /// Back needs both a stacked page and a current page that allows it; a page with BackEnabled
    /// false hides back even with three pages stacked.
    /// </summary>
    public bool CanGoBack => _navigationStack.Count > 0 && CurrentPage?.BackEnabled == true;
    public bool HideRefreshButton => CurrentPage?.HideRefreshButton ?? false;

    public NavigationService(ILogger<NavigationService>? logger = null)
    {
        _logger = logger;
    }

    public string Title 
    { 
        get => _title;
        // Assigning the same title again raises nothing.
        private set
        {
            if (_title != value)
            {
                _title = value;
                TitleChanged?.Invoke(this, value);
            }
        }
    }

    public void NavigateTo(ViewModelBase page, string title)
    {
        _logger?.LogDebug("NavigateTo: {PageType}, Title: {Title}", page.GetType().Name, title);

        // Push current page to stack if it exists
        if (CurrentPage != null)
        {
            // Pushed before CurrentPage changes, so the CanGoBack value raised from the setter
            // already counts this page.
            _navigationStack.Push(CurrentPage);
            _logger?.LogDebug("Pushed {PageType} to navigation stack (stack depth: {Depth})", 
                CurrentPage.GetType().Name, _navigationStack.Count);
        }

        CurrentPage = page;
        Title = title;
    }

    public void NavigateToMainPage(ViewModelBase page, string title)
    {
        _logger?.LogDebug("NavigateToMainPage: {PageType}, Title: {Title}", page.GetType().Name, title);

        // Clear navigation stack for main page navigation
        _navigationStack.Clear();

        // Check if we're already on this page to force refresh
        if (CurrentPage == page)
        {
            // Force refresh by temporarily setting to null first
            CurrentPage = null!;
        }

        // When the page was already current, the null assignment before this makes this a real
        // change, so listeners receive a null page and then the same page again. The cleared stack
        // is announced through that setter.
        CurrentPage = page;
        Title = title;
        
        // Clear flow origin for main page navigation (user is escaping any flow)
        ClearFlowOrigin();
    }

    /// <summary>
    /// Returns false and leaves page, title and stack untouched when CanGoBack is false.
    /// </summary>
    public bool GoBack()
    {
        if (!CanGoBack)
        {
            _logger?.LogDebug("GoBack: No pages in navigation stack");
            return false; // No back navigation available
        }

        var previousPage = _navigationStack.Pop();
        _logger?.LogDebug("GoBack: Popped {PageType} from navigation stack (remaining depth: {Depth})", 
            previousPage.GetType().Name, _navigationStack.Count);

        // Determine title based on page type by checking known view model types
        var title = DetermineTitleForPage(previousPage);

        // The restored title is the type-based one, not the title the page was first opened with.
        CurrentPage = previousPage;
        Title = title;

        return true;
    }

    public void ClearStack()
    {
        // Raises CanGoBackChanged directly because the current page does not change here, so the
        // setter would not announce it.
        _navigationStack.Clear();
        OnCanGoBackChanged();
        _logger?.LogDebug("Navigation stack cleared");
    }

    public void NavigateToFlowOrigin()
    {
        if (_flowOrigin != null && _flowOriginTitle != null)
        {
            _logger?.LogDebug("NavigateToFlowOrigin: Returning to {PageType}", _flowOrigin.GetType().Name);
            // Goes through NavigateToMainPage, so the stack is emptied and the flow origin is
            // cleared after use.
            NavigateToMainPage(_flowOrigin, _flowOriginTitle);
        }
        else
        {
            _logger?.LogDebug("NavigateToFlowOrigin: No flow origin set, staying on current page");
            // If no flow origin is set, just clear the stack and stay on current page
            ClearStack();
        }
    }

    public void SetFlowOrigin(ViewModelBase originPage, string originTitle)
    {
        // Overwrites any earlier origin; only one origin is remembered at a time.
        _flowOrigin = originPage;
        _flowOriginTitle = originTitle;
        _logger?.LogDebug("SetFlowOrigin: {PageType}, Title: {Title}", originPage.GetType().Name, originTitle);
    }

    public void ClearFlowOrigin()
    {
        _flowOrigin = null;
        _flowOriginTitle = null;
        _logger?.LogDebug("Flow origin cleared");
    }

    private void OnCanGoBackChanged()
    {
        CanGoBackChanged?.Invoke(this, CanGoBack);
    }

    private void OnHideRefreshChanged()
    {
        HideRefreshChanged?.Invoke(this, HideRefreshButton);
    }

    /// <summary>
    /// Page types not listed fall through to the bare application title.
    /// </summary>
    private string DetermineTitleForPage(ViewModelBase page)
    {
        return page switch
        {
            WalletViewModel => "BrileVo Desktop Manager - Wallet",
            ServersViewModel => "BrileVo Desktop Manager - Servers",
            MLModelsViewModel => "BrileVo Desktop Manager - ML Models",
            ServicesViewModel => "BrileVo Desktop Manager - Services",
            ServiceImportViewModel => "BrileVo Desktop Manager - Import Services",
            ViewModels.Pages.HuggingFaceViewModel => "BrileVo Desktop Manager - HuggingFace",
            SettingsViewModel => "BrileVo Desktop Manager - Settings",
            ViewModels.Pages.DeploymentTargetSelectionPageViewModel => "BrileVo Desktop Manager - Deploy Model",
            ViewModels.Pages.CompatibleInstancesPageViewModel => "BrileVo Desktop Manager - Select Instance",
            ViewModels.Pages.TemplateSelectionPageViewModel => "BrileVo Desktop Manager - Select Template",
            ViewModels.Pages.OfferSelectionPageViewModel => "BrileVo Desktop Manager - Select Server Offer",
            ViewModels.Pages.DeploymentSuccessPageViewModel => "BrileVo Desktop Manager - Deployment Started",
            ViewModels.Pages.ModelDeploymentSuccessPageViewModel => "BrileVo Desktop Manager - Model Deployment Started",
            _ => "BrileVo Desktop Manager"
        };
    }
}
