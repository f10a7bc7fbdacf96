/*
 * Keeps one game of a multi-game PGN file together with the byte span it occupies, so only that
 * span is read or rewritten. Load reads tags from a start offset and, after the first blank line,
 * lets a Parser build the moves under the initial position, then records where that text ended.
 * Save and SaveAs rebuild the file around the span through a .bak copy, so _offset and _endOffset
 * must match the file on disk whenever Save runs.
 */
using System;
using System.IO;

namespace Torvovan.Chess
{
	/// <summary>
	/// Summary description for Game.
	/// </summary>
	public class Game : GameInfo
	{
		#region Construction
		public Game()
		{
			_initialPosition = new Position();
		
			_modified = false;
			_fileName = null;
			_offset = 0;
		}

		public Game(Position initialPosition)
		{
			_initialPosition = initialPosition;
			
			_modified = false;
			_fileName = null;
			_offset = 0;
		}

		/// <summary>
		/// Leaves the initial position null so that Load creates a default one unless a FEN tag
		/// supplies it.
		/// </summary>
		public Game(string file, int offset)
		{
			_initialPosition = null;
			_modified = false;
			
			this.Load(file, offset);
		}
		#endregion

		#region Fonctions de copie
		/// <summary>
		/// Copies up to taille bytes from the current read position in chunks of at most 8192, or
		/// everything to the end when taille is -1, and stops early when the input runs out.
		/// Example: taille 20000 copies 8192, 8192 and then 3616 bytes.
		/// </summary>
		private static void CopieFichier(FileStream ficEntree, MonWriter ficSortie, int taille)
		{
			byte[] buffer = new byte[8192];
			int 	total = 0;
			while ((taille == -1) || (total < taille))
			{
				int scopie;
				if (taille == -1)
					scopie = buffer.Length;
				else
				{
					scopie = taille - total;
					if (scopie > buffer.Length) 
						scopie = buffer.Length;
				}
				int nb = ficEntree.Read(buffer, 0, scopie);
				if (nb == 0) 
					return;
				ficSortie.Write(buffer, 0, nb);
				total += nb;
			}
		}
		#endregion

		#region Sauvegarde
		private void WriteHeader(MonWriter writer, string headerKey, string headerValue)
		{
			writer.WriteNoCut(string.Format("[{0} \"{1}\"]" , headerKey , headerValue));
			writer.WriteLine();
		}

		/// <summary>
		/// Writes the bytes before _offset from the backup, then this game, then the backup from
		/// the old _endOffset onward; when the file does not exist yet, only the game is written.
		/// </summary>
		public virtual void Save()
		{
			if (_fileName == null) 
				throw new System.Exception("No file associated to game");

			string backupfile = _fileName + ".bak";

			FileStream ficEntree = null;
			bool bExist = File.Exists(_fileName);
			if (bExist)
			{
				File.Copy(_fileName, backupfile, true);
				ficEntree = File.OpenRead(backupfile);
			}
			
			MonWriter ficSortie = new MonWriter(_fileName);
			if (bExist)
				CopieFichier(ficEntree , ficSortie , _offset);

			//J'ecris ma partie
			WriteGame(ficSortie);
			
			// Position just past the new text of this game; it becomes _endOffset so that the next
			// Save replaces exactly what was written now.
			int offFin2 = ficSortie.CurrentPos;

			//J'ecris le reste du fichier
			if (bExist)
			{
				ficEntree.Seek(_endOffset , SeekOrigin.Begin);
				CopieFichier(ficEntree , ficSortie , -1);
				ficEntree.Close();
				File.Delete(backupfile);
			}
			ficSortie.SetEndOfFile();
			ficSortie.Close();
			_modified = false;
			_endOffset = offFin2;
		}

		/// <summary>
		/// For an existing file, appends a blank-line separator and puts the game at the new end,
		/// with _offset and _endOffset both there, so Save copies the whole old file and then finds
		/// nothing after it; a new file gets the game at byte 0.
		/// </summary>
		public virtual void SaveAs(string file)
		{
			if (File.Exists(file))
			{
				FileStream fs 		= File.Open(file ,  FileMode.Append , FileAccess.Write , FileShare.None);
				byte[] separator	= new byte[] {(byte)'\r',(byte)'\n',(byte)'\r',(byte)'\n'}; 
				
				fs.Write(separator , 0 , separator.Length);
				_offset = (int) fs.Position;
				
				_endOffset = _offset;
				fs.Close();
			}
			else
			{
				_offset = 0;
			}
			_fileName = file;
			this.Save();
		}
		#endregion

		#region Chargement
		/// <summary>
		/// Reads tag lines up to the first empty line, then lets a Parser consume the move text
		/// from the same reader; the next empty line or tag line ends the game. Other lines before
		/// that blank line are ignored, and if no empty line is met the moves are never parsed and
		/// _endOffset is not set.
		/// </summary>
		public virtual void Load(string file , int offset)
		{
			_fileName = file;
			_offset = offset;
			
			bool bDejaChage = false;
			MonReader reader = null;
			try
			{
				reader = new MonReader(file);
				reader.Seek(offset);
				string ligne = reader.ReadLine();
			
				while (ligne != null)
				{
					if (ligne.Length == 0)
					{
						//C'est une ligne vide, donc un debut ou une fin de partie
						if (bDejaChage) 
							break;
						else
						{
							Parser parser = new Parser(reader);
							if (_initialPosition == null) 
								_initialPosition = new Position();
							parser.ParseStream(_initialPosition , false);
							_endOffset = reader.Position;
							bDejaChage = true;
						}
					}
					else if (ligne[0] == '[')
					{
						//C'est un header;
						if (bDejaChage) 
							break;

						string keyHeader;
						string valHeader;
						ParseHeader(ligne , out keyHeader , out valHeader);
						if ((keyHeader != null) && (valHeader != null))
						{
							// Tag names are matched case-sensitively, so a tag spelled "white"
							// lands in Headers instead of the White property.
							if (String.Compare(keyHeader , "White" , false) == 0) 
							{
								White= valHeader;
							}
							else if (String.Compare(keyHeader , "Black" , false) == 0) 
							{
								Black= valHeader;
							}
							else if (String.Compare(keyHeader , "Result" , false) == 0) 
							{
								this.SetResult (valHeader);
							}
							else if (String.Compare(keyHeader , "Event" , false) == 0) 
							{
								Event= valHeader;
							}
							else if (String.Compare(keyHeader , "Site" , false) == 0) 
							{
								Site= valHeader;
							}
							else if (String.Compare(keyHeader , "Round" , false) == 0) 
							{
								Round= valHeader;
							}
							else if (String.Compare(keyHeader , "Date" , false) == 0) 
							{
								Date= valHeader;
							}
							else if (String.Compare(keyHeader , "FEN" , false) == 0) 
							{
								_initialPosition = new Position(valHeader);
							}
							else if (String.Compare(keyHeader , "Setup" , true) != 0)
							{
								this.Headers[keyHeader] = valHeader;
							}
						}
					}
					ligne = reader.ReadLine();
				}
			}
			finally
			{
				if (reader != null) reader.Close();
			}
		}

		#endregion

		#region Ecriture
		/// <summary>
		/// Writes the seven standard tags with "?" placeholders and "????.??.??" for a missing
		/// date, then SetUp and FEN for a set-up position, then the extra Headers, a blank line,
		/// the move text and the result token; that blank line is what Load waits for before
		/// parsing moves.
		/// </summary>
		private void WriteGame(MonWriter wri)
		{
			WriteHeader(wri , "Event" , _event == null ? "?" : _event);
			WriteHeader(wri , "Site" , _site == null ? "?" : _site);
			WriteHeader(wri , "Date" , _date== null ? "????.??.??" : _date);
			WriteHeader(wri , "Round" , _round== null ? "?" : _round);
			
			WriteHeader(wri , "White" , _white == null ? "?" : _white);
			WriteHeader(wri , "Black" , _black== null ? "?" : _black);
			WriteHeader(wri , "Result" , this.GetResult (false));

			if (_initialPosition.Setup) 
			{
				wri.WriteLine("[SetUp \"1\"]");
				WriteHeader(wri , "FEN", _initialPosition.FEN);
			}

			foreach(System.Collections.DictionaryEntry header in this.Headers) 
			{
				this.WriteHeader(wri , (string)header.Key , (string)header.Value);
			}
            
			wri.WriteLine();
            
			if (_initialPosition.Commentaire != null) 
			{
				wri.Write(" {");
				wri.Write(_initialPosition.Commentaire);
				wri.Write("} ");
			}

			// Write PGN move list
			WritePgn(wri, _initialPosition.Move, true);
			wri.Write(" ");
			
			// Write game result PGN token
			wri.WriteLine(this.GetResult (false));
			
			wri.WriteLine();
		}

		/// <summary>
		/// Walks the line from pCoup, writing each move, the NAG and comment of its resulting
		/// position, then each alternative in parentheses by recursion. num tells whether the next
		/// label needs its number: after White's e4 it is false, giving "1. e4 e5", while a
		/// variation or comment forces it, giving "1. e4 (1. d4) 1... e5".
		/// </summary>
		private void WritePgn(MonWriter wri, Move pCoup, bool num)
		{
			while (pCoup != null)
			{
				wri.Write(pCoup.GetLabel(num, true));
				
				Position p = pCoup.Resultante;

				int nNag = p.Nag;

				if (nNag != 0)
					wri.Write(" ${0}", nNag.ToString());

				if (p.Commentaire != null)
				{
					wri.Write(" {");
					wri.Write(p.Commentaire);
					wri.Write("} ");
				}

				Move pAlt = pCoup.Alternative;
				if (pAlt != null)
				{
					while (pAlt != null)
					{
						wri.Write(" (");
						WritePgn(wri, pAlt, true);
						wri.Write(")");
						pAlt = pAlt.AlternativeSuivante;
					}
					
					num = true;
				}
				else
				{
					num = pCoup.Position.GetPiece(pCoup.Depart).Est(CouleurPiece.Noir);
				}

				if (p.Commentaire != null) 
					num = true;

				pCoup = p.Move;
                
				if (pCoup != null) wri.Write(" ");
			}
		}
		#endregion

		#region Utiles
		public string FileName
		{
			get { return _fileName; }
		}

		public bool Modified
		{
			set {_modified = value;}
			get {return _modified;}
		}
		
		public Position InitialPosition
		{
			get {return _initialPosition; }
		}

		public int EndOffset
		{
			get {return _endOffset;}
			set {_endOffset = value;}
		}
		#endregion

		#region Fonctions privées
		/// <summary>
		/// Splits a tag line into the name before the first space (or tab when there is no space)
		/// and the text between the next two double quotes: [Event "Open"] gives Event and Open. A
		/// missing part leaves the outputs null, possibly with only the name set.
		/// </summary>
		protected void ParseHeader(string ligne , out string keyHeader , out string valHeader)
		{
			keyHeader = null;
			valHeader = null;
			
			int idx = ligne.IndexOf('[') + 1;
			if (idx == 0) return;	//Pas de balises d'ouverture

			int idxSpace = ligne.IndexOf(' ' , idx);
			if (idxSpace == - 1) idxSpace = ligne.IndexOf('\t' , idx); //On essaye avec une tabulation
			if (idxSpace == - 1) return; //Pas d'espace après la balise, c'est pas bien
			
			keyHeader = ligne.Substring(idx , idxSpace - idx);
			
			idx = ligne.IndexOf('"' , idxSpace + 1) + 1;
			if (idx == 0) return; //Pas de guillemet de départ, pas bien

			idxSpace = ligne.IndexOf('"' , idx);
			if (idxSpace == -1) return; //Pas de guillement de fin, pas bien

			valHeader = ligne.Substring(idx , idxSpace - idx);
		}
		#endregion

		#region Membres
		protected Position			_initialPosition;
		protected bool				_modified;
		protected string			_fileName;
		protected int				_endOffset;
		#endregion
	}
}
