namespace BraroLio.Core.Import;

/// <summary>设置页显示的还原留底汇总。</summary>
public sealed record ImportBackupSummary(int Count, long Bytes, int MaterialRepairCount, int PipelineSwitchCount, int ErrorDoctorCount);
