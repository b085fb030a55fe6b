/*
 * Progress snapshot with the completed and total counts and the current file's name.
 */
namespace BraroLio.Core.Imaging;
public sealed record ImageBatchProgress(int Completed, int Total, string CurrentFileName);
