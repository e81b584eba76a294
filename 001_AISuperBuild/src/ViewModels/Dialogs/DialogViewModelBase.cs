/*
 * Base for dialog view models: Close raises CloseRequested with the result, and when nothing is
 * subscribed it does nothing.
 */
using System;

namespace AISuperBuild.ViewModels.Dialogs;

public abstract class DialogViewModelBase<TResult> : BaseViewModel
{
    public string Title { get; set; }
    public DialogPosition Position { get; set; }
    public event Action<TResult> CloseRequested;
    protected DialogViewModelBase() { }
    protected DialogViewModelBase(string title) { Title = title; }
    protected void Close(TResult result) { CloseRequested?.Invoke(result); }
}
