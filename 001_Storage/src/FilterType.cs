/// <summary>
/// Names five filter kinds with fixed numeric codes 0 through 4.
/// </summary>
enum FilterType
{
    None = 0,
    Sub = 1,
    Up = 2,
    Average = 3,
    Paeth = 4,
}
