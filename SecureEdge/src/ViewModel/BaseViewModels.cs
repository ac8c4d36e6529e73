using System;
using System.ComponentModel;
using System.Windows.Input;

namespace SecureEdge.ViewModel
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A top level window's view model: the window hides or drags itself when asked.
    /// </summary>
    public abstract class BaseWindowViewModel : BaseViewModel
    {
        public event EventHandler HideRequested;
        public event EventHandler DragRequested;

        public ICommand HideCommand { get; }
        public ICommand DragCommand { get; }

        protected BaseWindowViewModel()
        {
            HideCommand = new DelegateCommand(RequestHide);
            DragCommand = new DelegateCommand(() => DragRequested?.Invoke(this, EventArgs.Empty));
        }

        protected void RequestHide()
        {
            HideRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A page of the setup window; ErrorMessage shows what went wrong with its last step.
    /// </summary>
    public abstract class BaseDialogViewModel : BaseViewModel
    {
        private string errorMessage;

        public string ErrorMessage
        {
            get => errorMessage;
            protected set { errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }
    }
}
