using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 待办的一项。复选框一打勾就改掉 Todo，再交给回调去存（异步，不等它）。
/// </summary>
public sealed partial class TodoItemViewModel : ObservableObject
{
    private readonly Func<TodoItemViewModel, Task> _onDoneChanged;
    /// <summary>
    /// This stays true while the constructor copies the initial IsDone, so that first assignment
    /// does not trigger the callback.
    /// </summary>
    private bool _loading = true;

    public TodoItemViewModel(ProjectTodo todo, Func<TodoItemViewModel, Task> onDoneChanged)
    {
        Todo = todo;
        _onDoneChanged = onDoneChanged;
        IsDone = todo.IsDone;
        _loading = false;
    }

    public ProjectTodo Todo { get; }

    public string Id => Todo.Id;

    public string Content => Todo.Content;

    [ObservableProperty]
    private bool _isDone;

    partial void OnIsDoneChanged(bool value)
    {
        Todo.IsDone = value;

        // 构造时写进去的初值不算用户动手，不回调
        if (!_loading)
            _ = _onDoneChanged(this);
    }
}
