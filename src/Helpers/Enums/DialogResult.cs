/*
 * Outcome that a dialog window reports through its Result property.
 */
namespace PrineRio.Helpers.Enums
{
    public enum DialogResult
    {
        None,
        Ok,
        Cancel,
        Error
    }
}
