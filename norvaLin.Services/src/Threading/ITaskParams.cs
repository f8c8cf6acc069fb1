namespace norvaLin.Services.Threading
{
  /// <summary>
  /// Параметры задачи
  /// </summary>
  public interface ITaskParams
  {
    #region Параметры обработки - информация о времени запуска и назначении

    /// <summary>
    /// Идентификация параметров по времени запуска
    /// </summary>
    string TimeStamp { get; set; }

    /// <summary>
    /// Описание задачи - назначение, условия проведения и т.д.
    /// </summary>
    string Description { get; set; }

    /// <summary>
    /// Версия реконструирующего приложения
    /// </summary>
    string RecoServerVersion { get; set; }

    #endregion
    #region Параметры обработки
    /// <summary>
    /// Место для сохранения выходных объемных данных 
    /// </summary>
    string DestinationPath { get; set; }
    #endregion
    #region Параметры обработки - исходная информация

    /// <summary>
    /// Уникальный идентификатор исследования
    /// </summary>
    string ScanID { get; set; }

    /// <summary>
    /// Путь к директории, содержащей три калибровочных файла закона перемещения рентгеновской трубки
    /// </summary>
    string CalibrationPath { get; set; }

    /// <summary>
    /// Размер входных проекционных изображений по горизонтали - например 128
    /// </summary>
    uint ImageInSizeX { get; set; }
    /// <summary>
    /// Vertical size of the input projection images; together with ImageInSizeX it gives the frame
    /// size.
    /// </summary>
    uint ImageInSizeY { get; set; }

    /// <summary>
    /// Количество проекционных изображений - например 720
    /// </summary>
    uint ImageInCount { get; set; }

    /// <summary>
    /// Количество градаций яркости в изображениях - 65535 - 16 бит
    /// </summary>
    uint ImageInBitDepth { get; set; }

    /// <summary>
    /// Вертикальная ось во входных проекциях - сверху вниз
    /// </summary>
    bool ImageInAxisVertical { get; set; }

    #endregion
  }
}
