using System;

namespace Prolog.Memory
{
  /// <summary>
  /// A term: a name with an arity and that many argument cells. Functor implements it.
  /// </summary>
  public interface ICell : ICloneable
  {
    string Name { get; }
    string FunctorId { get; }
    int Arity { get; }
    ICell this[int index] { get; set; }
  }
}
