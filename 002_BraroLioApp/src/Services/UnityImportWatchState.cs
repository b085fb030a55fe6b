namespace BraroLio.App.Services;

/// <summary>「一键发送到 Unity」的监听窗口状态：监听中 / 捕获并写入中 / 已完成 / 用户关闭。</summary>
public enum UnityImportWatchState { Waiting, Writing, Done, Closed }
