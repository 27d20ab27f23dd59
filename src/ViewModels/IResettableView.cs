namespace PelraLio.ViewModels;

/// <summary>
/// A page with sub-views (list, detail, editor). The shell calls ResetToList when the page's menu
/// item is chosen again or Escape is pressed, to bring the page back to its list.
/// </summary>
public interface IResettableView
{
    void ResetToList();
}
