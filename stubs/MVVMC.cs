// Stand-in for the MVVMC package (not served here): a small navigation framework written from its
// callers in JalleLix. A Region names a controller; the controller navigates to pages, and each page
// is shown as its "<Page>View" with a new "<Page>ViewModel" as its DataContext.
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MVVMC
{
    /// <summary>
    /// Decides which page a region shows. Each navigation method names its page by its own name.
    /// </summary>
    public abstract class Controller
    {
        internal Region Region { get; set; }

        /// <summary>Shows the first page.</summary>
        public abstract void Initial();

        public void NavigateToInitial()
        {
            Initial();
        }

        /// <summary>
        /// Shows the page named by the calling method ("Capture" shows CaptureView), handing the
        /// parameter to its view model.
        /// </summary>
        protected void ExecuteNavigation(object parameter = null, [CallerMemberName] string pageName = "")
        {
            Region?.Show(this, pageName, parameter);
        }
    }

    public class LeavingPageEventArgs : EventArgs
    {
        public LeavingPageEventArgs(string nextPage)
        {
            NextPage = nextPage;
        }

        public string NextPage { get; }
    }

    public abstract class MVVMCViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The parameter the controller navigated with.</summary>
        public object NavigationParameter { get; internal set; }

        internal Controller Controller { get; set; }

        /// <summary>Called first, once the controller and the parameter are set.</summary>
        public virtual void Initialize()
        {
        }

        /// <summary>Called after Initialize, when the page is shown.</summary>
        public virtual void OnLoad()
        {
        }

        /// <summary>Called when another page replaces this one.</summary>
        public virtual void OnLeave(LeavingPageEventArgs args)
        {
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public abstract class MVVMCViewModel<TController> : MVVMCViewModel where TController : Controller
    {
        public TController GetExactController()
        {
            return (TController)Controller;
        }
    }

    /// <summary>
    /// Shows the pages of the controller named "<ControllerID>Controller". The controller is created
    /// when the region is loaded, and its Initial page is shown.
    /// </summary>
    public class Region : ContentControl
    {
        public static readonly DependencyProperty ControllerIDProperty = DependencyProperty.Register("ControllerID", typeof(string), typeof(Region));

        public Region()
        {
            Loaded += (sender, e) =>
            {
                if (Controller == null && !DesignerProperties.GetIsInDesignMode(this))
                {
                    Controller = (Controller)Activator.CreateInstance(FindType(ControllerID + "Controller", typeof(Controller)));
                    Controller.Region = this;
                    Controller.Initial();
                }
            };
        }

        public string ControllerID
        {
            get => (string)GetValue(ControllerIDProperty);
            set => SetValue(ControllerIDProperty, value);
        }

        public Controller Controller { get; private set; }

        internal void Show(Controller controller, string pageName, object parameter)
        {
            string ns = controller.GetType().Namespace;
            var view = (FrameworkElement)Activator.CreateInstance(FindType($"{ns}.{pageName}View", typeof(FrameworkElement)));
            var viewModel = (MVVMCViewModel)Activator.CreateInstance(FindType($"{ns}.{pageName}ViewModel", typeof(MVVMCViewModel)));

            if ((Content as FrameworkElement)?.DataContext is MVVMCViewModel previous)
            {
                previous.OnLeave(new LeavingPageEventArgs(pageName));
                (previous as IDisposable)?.Dispose();
            }

            viewModel.Controller = controller;
            viewModel.NavigationParameter = parameter;
            viewModel.Initialize();
            view.DataContext = viewModel;
            Content = view;
            viewModel.OnLoad();
        }

        private static Type FindType(string name, Type baseType)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetExportedTypes())
                .FirstOrDefault(t => (t.FullName == name || t.Name == name) && baseType.IsAssignableFrom(t))
                ?? throw new InvalidOperationException($"No {baseType.Name} named {name}");
        }
    }

    /// <summary>A command that runs an action while its predicate allows.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Func<bool> canExecute;
        private readonly Action execute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute?.Invoke() ?? true;
        }

        public void Execute(object parameter)
        {
            execute();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
