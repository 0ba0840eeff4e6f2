/*
 * Shows short toast texts, optionally with an interval or sound; ShowWithForce is a separate entry
 * point.
 */
namespace AldeLin.Utils
{
    public interface IToastHelper
    {
        void Show(string text, int interval);
        void Show(string text);
        void Show(string text, bool withSound);
        void Show(string text, int interval, bool withSound);
        void ShowWithForce(string text);
    }
}
