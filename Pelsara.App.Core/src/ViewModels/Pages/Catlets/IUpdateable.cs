/*
 * Lets an object refresh itself in place from another value of type T.
 */
namespace Pelsara.App.ViewModels.Pages.Catlets;

public interface IUpdateable<in T>
{
    void Update(T other);
}
