namespace norvaLin.Services.Threading
{
  /// <summary>
  /// Текущее состояние задачи
  /// </summary>
  public enum TaskState
  {
    /// <summary>
    /// Задача не инициализирована 
    /// </summary>
    NotInitialized = 0x0000001,
    
    /// <summary>
    /// Проходит процедура инициализации задачи (установления и распознавания входных параметров)
    /// </summary>
    Initializing = 0x0000002,
    
    /// <summary>
    /// Задача инициализирована
    /// </summary>
    Initialized = 0x000004,
    
    /// <summary>
    /// Скоро начнется запуск задачи - состояние перехода
    /// </summary>
    Starting = 0x000008,
    
    /// <summary>
    /// Запуск процесса реконструкции
    /// </summary>
    Started = 0x0000010,
    
    /// <summary>
    /// Работа по реконструкции окончена успешно
    /// </summary>
    Finished = 0x000020,

    /// <summary>
    /// Работа по реконструкции была прервана
    /// </summary>
    Stopped = 0x000040,

    /// <summary>
    /// Вскоре ресурсы задачи будут освобождены
    /// </summary>
    Releasing = 0x000080,

    /// <summary>
    /// Объекты, используемые задачей отсоединены от памяти. Задача более не функциональна.
    /// </summary>
    Released = 0x000100,

    Created = 0x000200,

    Ended = 0x000400,

    Failed = 0x000800
  }
}
