using System;

namespace ForeignMigratorCore.Logger
{
	/// <summary>
	/// Представляет аргументы события ошибки. Дает возможность пользователю отменить сообщение об ошибке.
	/// </summary>
	[Serializable]
	public class ErrorEventArgs : EventArgs
	{
		/// <summary>Возвращает ошибку, зафиксированную приложением.</summary>
		public Exception Error
		{
			get { return m_error; }
		}

		/// <summary>Возвращает или устанавливает, будет ли Logger отображать ошибку, сообщенную приложением.</summary>
		public bool Canceled
		{
			get { return m_canceled; }
			set { m_canceled = value; }
		}

		/// <summary>Создает новый экземпляр класса ErrorEventArgs с указанной ошибкой.</summary>
		public ErrorEventArgs(Exception error)
		{
			m_error = error;
		}

		private Exception m_error;
		private bool m_canceled;
	}
}
