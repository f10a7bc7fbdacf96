using System;

namespace Torvovan.Chess
{
	/// <summary>
	/// Exception de chargement PGN
	/// </summary>
	public class LoadException : Exception
	{
		/// <summary>
		/// Status de chargement
		/// </summary>
		protected LoadStatus _status;
	
		/// <summary>
		/// Erreur de chargement à partir de l'état
		/// </summary>
		/// <param name="st"></param>
		public LoadException(LoadStatus st): base("Unable to load game")
		{
			_status = st;
		}

		/// <summary>
		/// Erreur de chargement avec message à partir de l'état
		/// </summary>
		/// <param name="st"></param>
		/// <param name="message"></param>
		public LoadException(LoadStatus st, string message): base(message)
		{
			_status = st;
		}

		/// <summary>
		/// Erreur de chargement à partir du PGN
		/// </summary>
		/// <param name="inner"></param>
		public LoadException(Exception inner):base("Unable to load game", inner)
		{				
			// Wrapping another exception always reports ST_EXCEPTION_RAISED, whatever the inner
			// cause.
			_status = LoadStatus.ST_EXCEPTION_RAISED;
		}
		
		/// <summary>
		/// The status is set once in the constructor and never changes afterwards.
		/// </summary>
		public LoadStatus Status
		{
			get { return _status; }
		}
	}
}
