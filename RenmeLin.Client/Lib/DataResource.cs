/*
 * A Freezable that holds one arbitrary object in the BindingTarget dependency property, which
 * defaults to null.
 */
using System;
using System.Windows;

namespace RenmeLin.Client.Lib {
  public class DataResource : Freezable {
    public DataResource() {

    }

    #region BindingTarget

    public object BindingTarget {
      get { return GetValue(BindingTargetProperty); }
      set { SetValue(BindingTargetProperty, value); }
    }

    public static readonly DependencyProperty BindingTargetProperty =
      DependencyProperty.Register("BindingTarget", typeof(object), typeof(DataResource), new UIPropertyMetadata(null));

    #endregion
    /// <summary>
    /// Creates an instance of the runtime type, so copies of a subclass stay that subclass.
    /// </summary>
    protected override Freezable CreateInstanceCore() {
      return (Freezable)Activator.CreateInstance(GetType());
    }

    /// <summary>
    /// Sealed, so subclasses cannot change how copying works.
    /// </summary>
    protected sealed override void CloneCore(Freezable sourceFreezable) {
      base.CloneCore(sourceFreezable);
    }
  }
}
