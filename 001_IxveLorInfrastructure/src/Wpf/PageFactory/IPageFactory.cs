using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf.PageFactory;

/// <summary>
/// Создаёт страницы навигации.
/// </summary>
public interface IPageFactory
{
    TPage Create<TPage>() where TPage : Page;
}
