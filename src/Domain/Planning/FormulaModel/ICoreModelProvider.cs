/*
 * Single-method contract whose Load call returns a CoreModel to the caller.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public interface ICoreModelProvider
{
    CoreModel Load();
}
