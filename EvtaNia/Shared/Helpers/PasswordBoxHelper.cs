/*
 * Makes a PasswordBox's password bindable, since PasswordBox.Password is not a dependency
 * property. Setting BindPassword to true subscribes to PasswordChanged, so typing copies the text
 * into BoundPassword, and changing BoundPassword from a binding writes it back into the box. The
 * private BindingPassword flag marks updates that started in the box, so the write-back is skipped
 * and the box is not overwritten with its own value.
 */
using LiteDB;
using EvtaNia.Models;
using System.Windows;
using System.Windows.Controls;

namespace EvtaNia.Shared.Helpers
{
    public static class PasswordBoxHelper
    {
        public static readonly DependencyProperty BindPasswordProperty = DependencyProperty.RegisterAttached(
            "BindPassword", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, OnBindPasswordChanged));

        public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.RegisterAttached(
            "BoundPassword", typeof(string), typeof(PasswordBoxHelper), new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

        /// <summary>
        /// True only while OnPasswordChanged runs, meaning BoundPassword is changing because the
        /// user typed.
        /// </summary>
        private static readonly DependencyProperty BindingPasswordProperty =
            DependencyProperty.RegisterAttached("BindingPassword", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false));

        public static bool GetBindPassword(DependencyObject obj) => (bool)obj.GetValue(BindPasswordProperty);
        public static void SetBindPassword(DependencyObject obj, bool value) => obj.SetValue(BindPasswordProperty, value);
        public static string GetBoundPassword(DependencyObject obj) => obj.GetValue(BoundPasswordProperty) as string;
        public static void SetBoundPassword(DependencyObject obj, string value) => obj.SetValue(BoundPasswordProperty, value);
        private static bool GetBindingPassword(DependencyObject obj) => (bool)obj.GetValue(BindingPasswordProperty);
        private static void SetBindingPassword(DependencyObject obj, bool value) => obj.SetValue(BindingPasswordProperty, value);

        private static void OnBindPasswordChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var passwordBox = obj as PasswordBox;
            if (passwordBox == null)
                return;
            if ((bool)args.OldValue)
                passwordBox.PasswordChanged -= OnPasswordChanged;
            if ((bool)args.NewValue)
                passwordBox.PasswordChanged += OnPasswordChanged;
        }

        private static void OnBoundPasswordChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var passwordBox = obj as PasswordBox;
            if (passwordBox == null)
                return;
            // Detaching before assigning Password stops that assignment from re-entering
            // OnPasswordChanged. Reattaching afterwards also subscribes boxes that never set
            // BindPassword, and the earlier removal keeps the handler from being added twice.
            passwordBox.PasswordChanged -= OnPasswordChanged;
            if (!GetBindingPassword(obj))
                passwordBox.Password = args.NewValue as string;
            passwordBox.PasswordChanged += OnPasswordChanged;
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var pb = sender as PasswordBox;
            // The flag must wrap SetBoundPassword so that OnBoundPasswordChanged sees it and
            // leaves the box's text alone.
            SetBindingPassword(pb, true);
            SetBoundPassword(pb, pb.Password);
            SetBindingPassword(pb, false);
        }
    }
}
