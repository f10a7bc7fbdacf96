using System;
using System.IO;
using System.Text;

namespace Torvovan.Chess
{
	/// <summary>
	/// Summary description for MonReader.
	/// </summary>
	internal class MonReader : IDisposable
	{
		// longueur du buffer de lecture
		private const int LongueurBuffer = 256;
		// Fichier contenant les données
		FileStream _fs;
		// Tampon de lecture vers le fichier
		private byte[] _buffer;
		// Indice pour la lecture du fichier
		private int _bufferIndex;
		// Taille du buffer
		private int _bufferSize;
		// Début du buffer par rapport au début du fichier
		private int _fileIndex;
		// Début de la ligne en cours par rapport au début du fichier
		private int _nextStart;


		/// <summary>
		/// Utilitaire de lecture de jeu PGN
		/// </summary>
		/// <param name="fileName"></param>
		public MonReader(string fileName)
		{
			// Opens the file read-only; the reader owns this stream and closes it through Close or
			// Dispose.
			_fs = File.OpenRead(fileName);
			_buffer = new  byte [LongueurBuffer];
			// -1 marks "no buffer loaded yet", so the first ReadLine triggers a read.
			_bufferIndex = -1;
			_fileIndex = 0;
			_bufferSize = 0;
			// -1 means the current line has no first character yet; ReadLine sets it on the first
			// appended byte.
			_nextStart = -1;
		}

		/// <summary>
		/// Lecture sur fichier sous forme de lignes
		/// </summary>
		/// <param name="pdebut"></param>
		/// <returns></returns>
		public string ReadLine(out int pdebut)
		{
			StringBuilder sb = new StringBuilder();
			pdebut = 0;
			while (true)
			{
				// lecture d'un caractère
				if (_bufferIndex == -1 || _bufferIndex == _bufferSize)
				{
					// Advance the file offset past the bytes already consumed before refilling, so
					// _fileIndex stays the absolute offset of _buffer[0].
					_fileIndex += _bufferSize;
					_bufferSize = _fs.Read(_buffer, 0, _buffer.Length);
					if (_bufferSize == 0)
					{
						// At end of file the text read so far is the last line, and the next call
						// finds the end again.
						_bufferIndex = -1;
						if (sb.Length == 0)
							return null; // eof
						pdebut = _nextStart;
						_nextStart = -1;
						return CheckString(sb.ToString());
					}
					_bufferIndex = 0;
				}
				// Bytes are widened one by one to char, so multi-byte encodings are not decoded.
				int c = _buffer[_bufferIndex++];

				switch (c)
				{
					case 10:	// fin de ligne
						// For an empty line pdebut stays -1, since no character set _nextStart.
						pdebut = _nextStart;
						_nextStart = -1;
						return CheckString(sb.ToString());
					// CR bytes are skipped anywhere in the line, so CRLF and LF endings give the
					// same text.
					case 13: // jette car. de retour
						continue;
				}
				sb.Append((char)c);
				if (_nextStart == -1)
				{
					// The index was already incremented, so subtract 1: the byte at buffer slot 5
					// after loading at offset 512 starts at 517.
					_nextStart = _fileIndex + _bufferIndex - 1;
				}
			}
		}

		/// <summary>
		/// Lecture d'une ligne du fichier
		/// </summary>
		/// <returns></returns>
		public string ReadLine()
		{
			int dep;
			return ReadLine(out dep);
		}

		/// <summary>
		/// Fermeture du lecteur 
		/// </summary>
		public void Close()
		{
			_fs.Close();
		}

		/// <summary>
		/// Resets all buffer state so the next ReadLine refills from the new offset and Position
		/// reports it correctly.
		/// </summary>
		public void Seek(int offset)
		{
			_fs.Seek(offset, SeekOrigin.Begin);
			_bufferIndex = -1;
			_nextStart = -1;
			_fileIndex = offset;
			_bufferSize = 0;
		}

		/// <summary>
		/// Position absolue actuelle
		/// </summary>
		public int Position
		{
			get
			{
				// Before the first fill the index is -1 and adding it would be off by one, so the
				// buffer start alone is returned.
				if (_bufferIndex != -1)
					return _fileIndex + _bufferIndex;
				else
					return _fileIndex;
			}
		}

		#region Implementation of IDisposable
		/// <summary>
		/// Ce membre supplémentaire est ajouté aux lecteur de fichier PGN pour donner la possibilité de
		/// libérer les ressources en F/T plutôt que d'attendre le ramasse-miettes.
		/// (Microsoft)
		/// </summary>
		public void Dispose()
		{
			// Ne pas modifier ce code. Placez le code de nettoyage dans la méthode Dispose(bool) ci-dessous.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
		#region Nettoyage
		// Ce membre supplémentaire a été ajouté aux classes de lecteur/écrivain pour faciliter 
		// l'implémentation de l'interface IDisposable.(Microsoft)
		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Effectuer ici le nettoyage spécifique
				if (disposing)
				{
					_fs.Close();
				}
				disposed = true;
			}
		}

		// Ce finaliseur sera appelé si l'utilisateur oublie d'appeler la méthode Dispose.(Microsoft)
		~MonReader()
		{
			// Ne pas modifier ce code. Placez le code de nettoyage dans la méthode Dispose(bool) ci-dessous.
			Dispose(false);
		}
		private bool disposed = false;
		#endregion

		#region Private methods
		private string CheckString(string chaine)
		{
			// control chars 
			int l = chaine.Length;
			for (int i = 0; i < l; i++)
			{
				// A NUL byte would be taken by the Parser as end of line, since GetCChar returns
				// '\0' past the end, so it is rejected here.
				if (chaine[i] == 0)
				{
					throw new Exception("Zéro dans chaîne lue \"" + chaine + "\" en position " + i);
				}
			}
			return chaine;
		}
		#endregion
	}
}
