/*
 * Registers the application's view models with the SimpleIoc default container and exposes them as
 * properties, so XAML bindings can reach them through one locator resource. Each getter asks
 * ServiceLocator for the registered type. SimpleIoc returns the same instance on every such call,
 * so all views bound to a property share one view model.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;

namespace RenmeLin.Client.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // The provider must be set before any getter runs, because every getter resolves
            // through ServiceLocator.Current.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // Registering creates nothing yet. SimpleIoc builds each instance lazily, on the first
            // GetInstance call for its type.
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<DiagnoseViewModel>();
            SimpleIoc.Default.Register<LoginViewModel>();
            SimpleIoc.Default.Register<FeedbackViewModel>();
            SimpleIoc.Default.Register<BoardingViewModel>();
            SimpleIoc.Default.Register<FollowEvdaLixViewModel>();
            SimpleIoc.Default.Register<TwitterViewModel>();
            SimpleIoc.Default.Register<PreferencesViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel MainViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        public DiagnoseViewModel DiagnoseViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DiagnoseViewModel>();
            }
        }

        public LoginViewModel LoginViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<LoginViewModel>();
            }
        }

        public FeedbackViewModel FeedbackViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<FeedbackViewModel>();
            }
        }

        public BoardingViewModel BoardingViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<BoardingViewModel>();
            }
        }

        public TwitterViewModel TwitterViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<TwitterViewModel>();
            }
        }

        public PreferencesViewModel PreferencesViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<PreferencesViewModel>();
            }
        }

        /// <summary>
        /// Has no body, so no instance held by the container is released here.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
