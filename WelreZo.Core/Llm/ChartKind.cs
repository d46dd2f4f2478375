/*
 * Enumerates chart kinds, including None and a plain Table.
 */
namespace WelreZo.Core.Llm;

public enum ChartKind
{
    None,
    Table,
    Bar,
    Line,
    Area,
    Pie,
    Scatter,
}
