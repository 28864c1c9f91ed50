namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// Numeric values follow the order of the sync thread lifecycle; ConfigurationChanged is 8,
    /// after Shutdowning, despite leading back to reconnection.
    /// </summary>
    public enum SyncThreadStatus
    {
        /// <summary>
        /// Не было ни одной итерации потока, инициализация переменных
        /// </summary>
        Initialization = 0,
                
        /// <summary>
        /// Запрос конфигурации сервера по серверному каналу
        /// </summary>
        GettingConfiguration = 1,

        /// <summary>
        /// Получили конфигурацию сервера, теперь только устанавливаем канал монитора
        /// </summary>
        EstablishInfoChannels = 2,

        /// <summary>
        /// Ждем окончания загрузки настроек
        /// </summary>
        WaitingForSettings = 3,

        /// <summary>
        /// Подключаемся к серверу Orion
        /// </summary>
        ConnectingToOrion = 4,

        /// <summary>
        /// Работа постредством протокола Orion
        /// </summary>
        Active = 5,

        /// <summary>
        /// Нет Orion
        /// </summary>
        OrionIsDown = 6,

        /// <summary>
        /// Останов проги
        /// </summary>
        Shutdowning = 7,

        /// <summary>
        /// Появилась необходимость перезагрузки мониторов, полного переподключения к серверу например, но еще прошедшая деинициализация
        /// </summary>
        ConfigurationChanged = 8
    }

    /// <summary>
    /// Режим запуска мониторов
    /// </summary>
    public enum MonitorsShowType
    {
        /// <summary>
        /// Внутри основного клиента, со всей вытекающей отсюда навигацией
        /// </summary>
        InClient = 0,

        /// <summary>
        /// На основе обычного окна, с тулбаром и выбором видов навигации
        /// </summary>
        InOwnWindow = 1
    }

    /// <summary>
    /// Внешний вид окон
    /// </summary>
    public enum MonitorsLocationSettings
    {
        /// <summary>
        /// По краям, каскадом
        /// </summary>
        Cascade = 0,

        /// <summary>
        /// По умолчанию, мозаикой
        /// </summary>
        Mosaic = 1
    }
}
