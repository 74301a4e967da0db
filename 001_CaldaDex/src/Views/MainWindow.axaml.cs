/*
 * Main window with a custom title bar. The constructor loads the XAML, sets size limits and
 * centering, then wires title-bar controls looked up by name. A user close or the close button
 * hides the window rather than ending it, and only an application shutdown lets the close go
 * through. The maximize icon is updated both by its own click handler and by a WindowState
 * subscription, so other state changes update it too.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using CaldaDex.Views.Controls;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        
        // 设置窗口行为
        WindowState = WindowState.Normal;
        CanResize = true;
        // The window cannot be resized below 800 by 600.
        MinWidth = 800;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        
        // 设置自定义标题栏事件
        SetupCustomTitleBar();
    }
    
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // 取消关闭事件，而是隐藏窗口
        if (e.CloseReason != WindowCloseReason.ApplicationShutdown)
        {
            // Cancelling keeps the window object alive so it can be shown again later.
            e.Cancel = true;
            Hide();
        }
        else
        {
            base.OnClosing(e);
        }
    }
    
    /// <summary>
    /// Acts only when the sender is a StatusMiniWindow whose DataContext is its view model; marking
    /// the event handled stops the press from reaching parent controls.
    /// </summary>
    private void OnMiniWindowClicked(object? sender, PointerPressedEventArgs e)
    {
        if (sender is StatusMiniWindow miniWindow && 
            miniWindow.DataContext is StatusMiniWindowViewModel viewModel)
        {
            viewModel.RaiseExpandRequested();
            e.Handled = true;
        }
    }
    
    private void SetupCustomTitleBar()
    {
        // 获取按钮引用
        var minimizeButton = this.FindControl<Button>("MinimizeButton");
        // FindControl returns null when no control has that name, and each hookup below is skipped
        // in that case.
        var maximizeButton = this.FindControl<Button>("MaximizeButton");
        var closeButton = this.FindControl<Button>("CloseButton");
        var titleBarDragArea = this.FindControl<Border>("TitleBarDragArea");
        var maximizeIcon = this.FindControl<TextBlock>("MaximizeIcon");
        
        if (minimizeButton != null)
        {
            minimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        }
        
        // Both controls are required, since the handlers write the icon text.
        if (maximizeButton != null && maximizeIcon != null)
        {
            maximizeButton.Click += (_, _) => 
            {
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    maximizeIcon.Text = "□";
                }
                else
                {
                    WindowState = WindowState.Maximized;
                    maximizeIcon.Text = "⧉";
                }
            };
            
            // 监听窗口状态变化以更新按钮图标
            this.GetPropertyChangedObservable(WindowStateProperty).Subscribe(new Avalonia.Reactive.AnonymousObserver<AvaloniaPropertyChangedEventArgs>(state =>
            {
                // Runs on every WindowState change, including a double-click on the title bar or a
                // change made by the OS.
                maximizeIcon.Text = WindowState == WindowState.Maximized ? "⧉" : "□";
            }));
        }
        
        if (closeButton != null)
        {
            closeButton.Click += (_, _) => Hide(); // 关闭按钮隐藏窗口
        }
        
        // 让标题栏区域可以拖拽窗口
        if (titleBarDragArea != null)
        {
            titleBarDragArea.PointerPressed += (_, e) =>
            {
                // Only a left-button press starts a move drag, and BeginMoveDrag needs that
                // pressed event.
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    BeginMoveDrag(e);
                }
            };
            
            titleBarDragArea.DoubleTapped += (_, _) =>
            {
                // 双击标题栏最大化/还原窗口
                WindowState = WindowState == WindowState.Maximized 
                    ? WindowState.Normal 
                    : WindowState.Maximized;
            };
        }
    }
}
