namespace Prolog.Memory
{
  /// <summary>
  /// Operator kinds: f is the operator, x an argument of lower precedence, y one of lower or equal
  /// precedence.
  /// </summary>
  public enum OperatorType
  {
    fx,
    fy,
    xf,
    yf,
    xfx,
    xfy,
    yfx,
    yfy
  }
}
