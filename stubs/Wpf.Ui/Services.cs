// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
namespace Wpf.Ui;

public interface ISnackbarService;

public class SnackbarService : ISnackbarService;

public interface IContentDialogService;

public class ContentDialogService : IContentDialogService;
