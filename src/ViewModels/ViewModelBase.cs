/*
 * Shared reactive base that view models derive from for change notification.
 */
using ReactiveUI;

namespace PelraLio.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
