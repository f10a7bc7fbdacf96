using System;
using System.IO;
using System.Text;

namespace Torvovan.Chess
{
	/// <summary>
	/// Transcripteur PGN
	/// </summary>
	internal class MonWriter : IDisposable
	{
		// retour à la ligne : CR LF
		private static byte[] sautLigne = new byte[] {0x0D,0x0A};

		protected FileStream _fs;
		protected int _lineLength;
		protected Encoder encoder;

		public MonWriter(string fileName)
		{
			// OpenOrCreate does not truncate, so old bytes beyond the new content remain until
			// SetEndOfFile is called.
			_fs = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); 
			_lineLength = 0;

			// Characters outside ASCII are replaced by the encoder's fallback character.
			ASCIIEncoding val = new ASCIIEncoding();
			this.encoder = val.GetEncoder();
		}

		public void Close()
		{
			Dispose(true);
		}

		public void Write(byte[] valeurs, int offset, int count)
		{
			_fs.Write(valeurs, offset, count);
			// A raw write is assumed to end a line, so the column counter restarts at 0.
			_lineLength = 0;
		}

		public void SetEndOfFile()
		{
			_fs.SetLength(_fs.Position);
		}

		/// <summary>
		/// Ecrire une ligne du jeu
		/// </summary>
		public void Write(string ligne)
		{
			byte [] values = Encode(ligne);

			int start = 0;
			int length = values.Length;
			while (length > 0)
			{
				if (_lineLength == 0)
				{ // sauter les blancs forcés (pour coincider avec original)
					// Blanks are never written at the start of a line, including blanks left over
					// after a wrap.
					while (start < values.Length && values[start] == 0x20)
					{
						++start;
						--length;
					}
					if (length <= 0)
						return;
				}
			   	if (_lineLength + length <= 80)
				{
					_fs.Write (values, start, length);
					_lineLength += length;
					length = 0;
				} 
				else
				{ // trouver un place pour mettre un saut de ligne
					// Search backward from the last column that still fits for a blank; the text
					// before it goes on this line and the blank is dropped at the next start.
					int endBlank = 80 - _lineLength; 
					int pos = RechercheEnArriere (values, start + endBlank, start);
					if (pos >= 0)
					{
						_fs.Write (values, start, pos - start);
						WriteLine ();
						length -= pos - start;
						start = pos;
					}
					else
					{ // mot plus grand que la ligne ou les 80 premières positions
						// On a fresh line a word longer than 80 is written whole up to the next
						// blank, overflowing the line.
						if (_lineLength == 0)
						{ 
							// heureusement... au moins au début de la ligne
							// rechercher le blanc qui suit
							pos = RechercheEnAvant( values, start, start+length-1);
							if (pos == -1)
							{ // plus de blanc en fin de ce jeu
								_fs.Write (values, start, length);
								WriteLine ();
								length = 0;
							}
							else
							{ // pas de tronçon de 80 > précédent, appliquer la recherche en arrière
								_fs.Write (values, start, pos - start);
								length -= pos - start;
								start = pos;
								WriteLine ();
							}
						}
						else
						{
							// Mid-line with no blank to break at, a new line is started and the
							// text is retried from column 0.
							WriteLine ();
						}
					}

				}
			}
		}

		/// <summary>
		/// Normaliser un saut de ligne
		/// </summary>
		public void WriteLine() 
		{
			_fs.Write (sautLigne, 0, sautLigne.Length);
			_lineLength = 0;
		}

		/// <summary>
		/// Ecrire une ligne
		/// </summary>
		/// <param name="ligne"></param>
		public void WriteLine(string ligne) 
		{
			Write(ligne);
			WriteLine();
		}

		
		/// <summary>
		/// Ecriture formatée
		/// </summary>
		/// <param name="format"></param>
		/// <param name="p1"></param>
		public void Write(string format, string p1)
		{
			string chaine = string.Format(format, p1);
			Write (chaine);
		}

		/// <summary>
		/// Ecriture formatée
		/// </summary>
		/// <param name="format"></param>
		/// <param name="p1"></param>
		public void WriteLine(string format, string p1)
		{
			string chaine = string.Format(format, p1);
			WriteLine (chaine);
		}


		public void WriteLine(string format, string p1, string p2) 
		{
			string chaine = string.Format(format, p1, p2);
			WriteLine (chaine);
		}

		public void WriteLine(string format, string p1, string p2, string p3) 
		{
			string chaine = string.Format(format, p1, p2, p3);
			WriteLine (chaine);
		}

		/// <summary>
		/// Sortir sans chercher un saut de ligne (pour le header)
		/// </summary>
		public void WriteNoCut(string ligne)
		{
			byte [] values = Encode(ligne);
			_fs.Write(values, 0, values.Length);
			_lineLength += values.Length;
		}

		/// <summary>
		/// recoder le string en byte non-unicode
		/// </summary>
		private byte[] Encode(string ligne)
		{
			char [] src = ligne.ToCharArray();
			// flush true resets the encoder state after each call, so no partial characters carry
			// over between writes.
			int nByte = encoder.GetByteCount(src, 0, src.Length, true);
			byte [] values = new byte[nByte];
			encoder.GetBytes(src,0,src.Length,values,0,true);
			return values;
		}

		public int LineLength
		{
			get { return _lineLength; }
		}

		public int CurrentPos
		{
			get { return (int)_fs.Position; }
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
			if (!this.disposed)
			{
				// Effectuer ici le nettoyage spécifique
				if (disposing)
				{
					_fs.Close();
				}
				this.disposed = true;
			}
		}

		// Ce finaliseur sera appelé si l'utilisateur oublie d'appeler la méthode Dispose.(Microsoft)
		~MonWriter()
		{
			// Ne pas modifier ce code. Placez le code de nettoyage dans la méthode Dispose(bool) ci-dessous.
			Dispose(false);
		}
		private bool disposed = false;


		// césame de recherche en arrière d'un espace
		private static int RechercheEnArriere(byte[] buffer, int startSearch, int endSearch)
		{	
			int i = startSearch;
			try
			{
				// startSearch may lie past the end of the buffer; the index exception is caught
				// and the result is -1, with no break.
				while (i >= endSearch && buffer[i] != 0x20)
				{
					i--;
				}
				if (i >= endSearch)
					return i;
			}
			catch (Exception)
			{
			}
			return -1;
		}


		private static int RechercheEnAvant(byte[] buffer, int startSearch, int endSearch)
		{	
			int i = startSearch;
			while (i <= endSearch && buffer[i] != 0x20)
			{
				i++;
			}
			if (i <= endSearch)
				return i;
			return -1;
		}

		#endregion
	}
}
