/*
 * Declares the order-book operations of the QUIK connector: subscribe, unsubscribe, check a
 * subscription and fetch the current book. Each of these calls has two overloads, one taking class
 * and security codes and one taking an ISecurity that carries the same pair. All members are
 * asynchronous and report success as a bool, except GetQuoteLevel2, which yields an OrderBook.
 */
using System.Threading.Tasks;
using QuikSharp.DataStructures;

namespace QuikSharp
{
    /// <summary>
    /// Through IQuikService, every implementation also exposes a QuikService instance.
    /// </summary>
    public interface IOrderBookFunctions : IQuikService
    {
        /// <summary>
        /// Подписка на получение стаканов.
        /// </summary>
        /// <param name="class_code">Код класса.</param>
        /// <param name="sec_code">Код инструмента Quik.</param>
        /// <returns>Подтверждение подписки.</returns>
        Task<bool> Subscribe(string class_code, string sec_code);

        /// <summary>
        /// Подписка на получение стаканов.
        /// </summary>
        /// <param name="security">Инструмент.</param>
        /// <returns>Подтверждение подписки.</returns>
        Task<bool> Subscribe(ISecurity security);

        /// <summary>
        /// Отмена подписки на получение стаканов.
        /// </summary>
        /// <param name="class_code">Код класса.</param>
        /// <param name="sec_code">Код инструмента Quik.</param>
        /// <returns>Подтверждение отмены подписки.</returns>
        Task<bool> Unsubscribe(string class_code, string sec_code);

        /// <summary>
        /// Отмена подписки на получение стаканов.
        /// </summary>
        /// <param name="security">Инструмент.</param>
        /// <returns>Подтверждение отмены подписки.</returns>
        Task<bool> Unsubscribe(ISecurity security);

        /// <summary>
        /// Проверяет подписан ли инструмент на получение стаканов.
        /// </summary>
        /// <param name="class_code">Код класса.</param>
        /// <param name="sec_code">Код инструмента Quik.</param>
        /// <returns>Подтверждение подписки.</returns>
        Task<bool> IsSubscribed(string class_code, string sec_code);

        /// <summary>
        /// Проверяет подписан ли инструмент на получение стаканов.
        /// </summary>
        /// <param name="security">Инструмент.</param>
        /// <returns>Подтверждение подписки.</returns>
        Task<bool> IsSubscribed(ISecurity security);

        /// <summary>
        /// Получение стакана по инструменту.
        /// </summary>
        /// <param name="class_code">Код класса.</param>
        /// <param name="sec_code">Код инструмента Quik.</param>
        /// <returns>Стакан по щапрашиваемому инструменту.</returns>
        Task<OrderBook> GetQuoteLevel2(string class_code, string sec_code);
    }
}
