/*
 * Onboarding step that collects a new user's details through a SignupViewModel taken from
 * DataContext on load. Loaded subscribes to the view model and registers a Messenger handler that
 * treats "MESS_ONBOARDING_NEXT" as next. Unloaded removes both, so it relies on Loaded having run
 * first. Text fields validate through their bindings, while the password is copied into NewUser,
 * rated for strength and checked with a RequiredRule by hand. Signup runs the view model's command
 * only when ValidateFields passes, and otherwise forces every field to show its errors.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RenmeLin.Api;
using RenmeLin.Client.Lib;
using RenmeLin.Client.ViewModel;
using RenmeLin.Common;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for Signup.xaml
    /// </summary>
    public partial class Signup : OnBoardControl
    {
        SignupViewModel viewModel;

        public static readonly DependencyProperty IsNextWindowProperty =
                DependencyProperty.Register("IsNextWindow", typeof(bool), typeof(Signup), new PropertyMetadata(true));

        public bool IsNextWindow
        {
            get { return (bool)GetValue(IsNextWindowProperty); }
            set { SetValue(IsNextWindowProperty, value); }
        }

        SolidColorBrush brushTextBox;

        public Signup()
        {
            InitializeComponent();
            this.Loaded += Signup_Loaded;
            this.Unloaded += Signup_Unloaded;
        }

        private void Signup_Unloaded(object sender, RoutedEventArgs e)
        {
            viewModel.PropertyChanged -= viewModel_PropertyChanged;
            Messenger.Default.Unregister<string>(this);
        }

        RequiredRule requiredPwRule;

        private void Signup_Loaded(object sender, RoutedEventArgs e)
        {
            brushTextBox = App.Current.Resources["TBTextBoxBorder"] as SolidColorBrush;
            // The password is checked against this rule, with RequiredCount 8, on every key-up and
            // on a failed signup.
            requiredPwRule = new RequiredRule() { FieldName = "Password", RequiredCount = 8 };
            viewModel = DataContext as SignupViewModel;
            viewModel.PropertyChanged += viewModel_PropertyChanged;

            Messenger.Default.Register<string>(this, obj =>
            {
                if (obj == "MESS_ONBOARDING_NEXT")
                {
                    RaiseNextPressed(null);
                }
            });
        }

        private void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The strength text is shown only while the view model's string is non-empty.
                case "PasswordStrength":
                    if (viewModel.PasswordStrength.Length > 0)
                    {
                        txtPasswordStrength.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtPasswordStrength.Visibility = Visibility.Collapsed;
                    }
                    break;
                default:
                    break;
            }
        }

        private void OnBackClick(object sender, EventArgs e)
        {
            RaiseBackPressed(e);
        }

        private void OnSignupClick(object sender, EventArgs e)
        {
            // On failure, UpdateSource pushes each field's text through its binding so that the
            // validation rules run and show errors even on fields never touched. The password is
            // validated directly and only marked red here.
            if (viewModel.ValidateFields() == false)
            {
                BindingExpression bindingExpFirstName = txtFirstName.GetBindingExpression(TextBox.TextProperty);
                bindingExpFirstName.UpdateSource();

                BindingExpression bindingEmail = txtEmail.GetBindingExpression(TextBox.TextProperty);
                bindingEmail.UpdateSource();

                BindingExpression bindingVerifyEmail = txtVerifyEmail.GetBindingExpression(TextBox.TextProperty);
                bindingVerifyEmail.UpdateSource();

                ValidationResult result = requiredPwRule.Validate(txtPassword.Password, null);
                if (!result.IsValid)
                {
                    txtPassword.BorderBrush = new SolidColorBrush(Colors.Red);
                    txtPassword.BorderThickness = new Thickness(2);
                }
            }
            else
            {
                viewModel.SignupCommand.Execute(null);
            }
        }

        private void OnPasswordGotFocus(object sender, EventArgs e)
        {
            txtPasswordHint.Visibility = Visibility.Visible;
        }

        private void OnPasswordLostFocus(object sender, EventArgs e)
        {
            PasswordBox tb = sender as PasswordBox;
            txtPasswordHint.Visibility = Visibility.Collapsed;
            // PasswordBox.Password cannot be bound in WPF, so the value is copied into the model
            // when the box loses focus.
            viewModel.NewUser.Password = tb.Password;
        }

        private void OnLostFocusEmail(object sender, EventArgs e)
        {
            // verifyEmailRule receives the email so the verify field can be compared against it.
            verifyEmailRule.Value = (sender as TextBox).Text;
            BindingExpression bindingEmail = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);

            // This branch runs only while the original LostFocus binding is in place. On the first
            // leave, the model gets the text and the binding is replaced by one that updates on
            // every change and carries the Required and Email rules. Later edits then validate as
            // they are typed and the branch does not run again. Removing before adding keeps a
            // single TextChanged handler.
            if (bindingEmail.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                viewModel.NewUser.Email = (sender as TextBox).Text;

                Binding binding = new Binding();
                binding.Path = new PropertyPath("NewUser.Email");
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                binding.ValidationRules.Add(new RequiredRule { FieldName = "Email" });
                binding.ValidationRules.Add(new EmailRule { FieldName = "Email" });

                (sender as TextBox).SetBinding(TextBox.TextProperty, binding);
                (sender as TextBox).TextChanged -= txtEmail_TextChanged;
                (sender as TextBox).TextChanged += txtEmail_TextChanged;
            }
        }

        private void OnPasswordKeyUp(object sender, KeyEventArgs e)
        {
            PasswordBox tb = sender as PasswordBox;
            // Setting PasswordStrength raises the property change handled above, which shows or
            // hides the strength text.
            viewModel.PasswordStrength = viewModel.TestPasswordStrength(tb.Password);

            // The border is red and 2 pixels wide while the rule fails, and returns to a fixed
            // colour at 1 pixel once it passes.
            ValidationResult result = requiredPwRule.Validate(tb.Password, null);
            if (!result.IsValid)
            {
                tb.BorderBrush = new SolidColorBrush(Colors.Red);
                tb.BorderThickness = new Thickness(2);
            }
            else
            {
                tb.BorderBrush = new SolidColorBrush(Color.FromRgb(157, 141, 121));
                tb.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Each edit of the email re-runs the verify field's binding, so its match check uses the
        /// new email.
        /// </summary>
        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            verifyEmailRule.Value = txtEmail.Text;
            BindingExpression bindingVerifyEmail = txtVerifyEmail.GetBindingExpression(TextBox.TextProperty);
            bindingVerifyEmail.UpdateSource();
        }
    }
}
