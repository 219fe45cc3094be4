/*
 * Runs an input test screen: the view model is started on appear and stopped on disappear, and its
 * gamepad changes redraw GamepadView. The close button and an ExitGesture both call Leave, which
 * navigates back through Shell once.
 */
using System;
using Microsoft.Maui.Controls;
using Alratra.Hub.Services.Input;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

public partial class InputTestPage : ContentPage
{
    public const string Route = "inputtest";

    private readonly InputTestViewModel _viewModel;
    private ExitGesture? _exitGesture;
    private bool _leaving;

    public InputTestPage(InputTestViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        _viewModel.GamepadChanged += (_, _) => GamepadView.Invalidate();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _leaving = false;
        _viewModel.Start();
        // The gesture is disposed and nulled on disappear, so each appearance builds a fresh one.
        _exitGesture ??= new ExitGesture(_viewModel.Input, Dispatcher, true, Leave);
    }

    protected override void OnDisappearing()
    {
        _exitGesture?.Dispose();
        _exitGesture = null;
        _viewModel.Stop();
        base.OnDisappearing();
    }

    private void OnCloseClicked(object sender, EventArgs e) => Leave();

    private async void Leave()
    {
        // Drops repeat requests while navigating, and requests made when this page is not on top.
        if (_leaving || Shell.Current?.CurrentPage != this)
        {
            return;
        }

        _leaving = true;
        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception)
        {
            // A failed navigation clears the flag so a later close can retry.
            _leaving = false;
        }
    }
}
