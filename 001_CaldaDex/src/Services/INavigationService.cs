using CaldaDex.ViewModels;
using System;

namespace CaldaDex.Services;

/// <summary>
/// Service for managing application navigation between view models.
/// Provides navigation capabilities including navigate to and go back functionality
/// with support for breadcrumbs and navigation state management.
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// Gets the currently active view model.
    /// </summary>
    ViewModelBase? CurrentPage { get; }
    
    /// <summary>
    /// Gets a value indicating whether there are pages in the navigation stack that can be returned to.
    /// </summary>
    bool CanGoBack { get; }
    
    /// <summary>
    /// Gets the current page title for display in breadcrumbs.
    /// </summary>
    string Title { get; }
    
    /// <summary>
    /// Raised when the current page changes.
    /// </summary>
    event EventHandler<ViewModelBase> CurrentPageChanged;
    
    /// <summary>
    /// Raised when the title changes.
    /// </summary>
    event EventHandler<string> TitleChanged;
    
    /// <summary>
    /// Raised when the back navigation availability changes.
    /// </summary>
    event EventHandler<bool> CanGoBackChanged;

    /// <summary>
    /// Raised when HideRefresh state changes.
    /// </summary>
    event EventHandler<bool> HideRefreshChanged;
    
    /// <summary>
    /// Navigates to the specified view model with a title.
    /// </summary>
    /// <param name="page">The view model to navigate to.</param>
    /// <param name="title">Title for the page.</param>
    void NavigateTo(ViewModelBase page, string title);
    
    /// <summary>
    /// Navigates to the specified main view model and clears the navigation stack
    /// since main pages are destination points, not part of back navigation flows.
    /// </summary>
    /// <param name="page">The main view model to navigate to.</param>
    /// <param name="title">Title for the page.</param>
    void NavigateToMainPage(ViewModelBase page, string title);
    
    /// <summary>
    /// Navigates back to the previous page in the navigation stack.
    /// </summary>
    /// <returns>True if navigation was successful, false if there are no previous pages.</returns>
    bool GoBack();
    
    /// <summary>
    /// Clears the navigation stack.
    /// </summary>
    void ClearStack();
    
    /// <summary>
    /// Navigates directly to the flow origin, bypassing the navigation stack.
    /// Use this for one-time actions (save, cancel, close) where there's only one path back.
    /// </summary>
    void NavigateToFlowOrigin();
    
    /// <summary>
    /// Sets the origin page where a flow started.
    /// Navigation service will stop back stack popping when about to pop this page.
    /// Supports nested flows - when navigating TO the flow origin, saves the current origin and sets the new one.
    /// </summary>
    /// <param name="originPage">The page where the flow started</param>
    /// <param name="originTitle">Title for the origin page</param>
    void SetFlowOrigin(ViewModelBase originPage, string originTitle);
    
    /// <summary>
    /// Clears the flow origin constraint.
    /// </summary>
    void ClearFlowOrigin();
}
