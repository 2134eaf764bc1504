using System;

// ReSharper disable once CheckNamespace
namespace DorleRaLibS.Annotations
{
  /// <summary>
  /// Both enums are Flags: combined members are bitwise ORs of their basic values.
  /// </summary>
  [Flags]
  public enum ImplicitUseTargetFlags {
    /// <summary>
    /// Default refers to Itself, declared on the next line; C# allows forward references within an
    /// enum, so Default equals 1.
    /// </summary>
    Default = Itself,
    Itself = 1,
    /// <summary>Members of entity marked with attribute are used</summary>
    Members = 2,
    /// <summary>Entity marked with attribute and all its members used</summary>
    WithMembers = Itself | Members,
  }
  [Flags]
  public enum ImplicitUseKindFlags {
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    Access = 1,
    Assign = 2,
    /// <summary>Instantiated with fixed constructor signature</summary>
    InstantiatedWithFixedConstructorSignature = 4,
    /// <summary>Instantiated with implicit default constructor</summary>
    InstantiatedNoFixedConstructorSignature = 8,
  }

  [Flags]
  public enum CollectionAccessType
  {
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    /// <summary>
    /// 6 is 2 | 4, so a test for the ModifyExistingContent bit also holds for UpdatedContent.
    /// </summary>
    UpdatedContent = 6,
  }

  public enum AssertionConditionType
  {
    IS_TRUE = 0,
    IS_FALSE = 1,
    IS_NULL = 2,
    IS_NOT_NULL = 3
  }

  /// <summary>
  /// Marks the method that raises PropertyChanged for a property, for code analysis; it has no
  /// effect at run time.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
  }
}
