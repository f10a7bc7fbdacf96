using System;
using System.Text;

namespace Torvovan.Chess
{
	/// <summary>
	/// Architecte syntaxique, lit le stream PGN
	/// </summary>
	internal class Parser
	{
		protected enum Typ
		{
			DebutComment,
			FinComment,
			CommentLigne,
			DebutVariante,
			FinVariante,
			Numero,
			Coup,
			Fin,
			Erreur,
			Vide,
		    Dollar
		}
		
		/// <summary>
		/// Characters allowed after the first character of a move token; '0' and 'O' cover both
		/// castling spellings.
		/// </summary>
		protected const string g_valides = "abcdefgh012345678RNBQKO-x+#=";

		/// <summary>
		/// lecteur PGN
		/// </summary>
		protected MonReader _reader;

		/// <summary>
		/// dernière ligne lue
		/// </summary>
		protected string m_sBuf;

		/// <summary>
		/// indice courant ds le buffer
		/// </summary>
		protected int m_nIndice;
		

		/// <summary>
		/// Amorce le parsing du PGN
		/// </summary>
		/// <param name="reader"></param>
		public Parser(MonReader reader)
		{
			_reader = reader;
			m_nIndice	= -1;
		}

		public void ParseStream(Position pos, bool newLine)
		{
			string token = null;
			// Stops at end of file, at a line starting with '[', at '*' or at a result token;
			// FinVariante returns instead.
			for (Typ typ; (typ = GetToken(out token)) != Typ.Fin; )
			{
				switch(typ)
				{
					case Typ.Erreur:
						throw new LoadException( LoadStatus.ST_TOK_INCONNU );

					case Typ.DebutComment:
						LireCommentaire(pos);
						break;

					case Typ.CommentLigne:
						SauteLigne();
						break;

					case Typ.Dollar:
						{
							int nag = System.Convert.ToInt32(token);
							// Values up to 10 annotate the move that led here; larger ones
							// annotate the position itself.
							if (nag <= 10)
							{
							  Move mv = pos.PrecMove;
							  if (mv != null)
								mv.Nag = nag;
							}
							else
							  pos.Nag = nag;
						}
						break;

					case Typ.DebutVariante:
						// A variation recurses with newLine true; on ')' it returns and play
						// resumes from the unchanged pos of this level.
						ParseStream(pos,true);
						break;

					case Typ.FinVariante:
						return;

					case Typ.Coup:
						// The first move of a variation replaces the last move played, so it is
						// played from that move's starting position.
						if(newLine)
						{ // suite de variante
							Move coup = pos.PrecMove; // dernier coup du jeu parralèle
							if (coup == null)
								throw new LoadException ( LoadStatus.ST_VAR_ANORMAL );
							Position fils = coup.Position; // départ des jeux parralèles
							Position nouveau = fils.Joue ( token, true );
							if (nouveau == null)
								throw new LoadException ( LoadStatus.ST_COUP_VAR_REFUSE, token ); // renvoye la position précédente lors du test : faux
							pos = nouveau;
							// Only the first move branches; later moves in the variation continue
							// from the new position.
							newLine = false;
						}
						else
						{
							Position nouveau = pos.Joue( token, false );
							if (nouveau == null)
								throw new LoadException ( LoadStatus.ST_COUP_REFUSE,token );
							pos = nouveau;
						}
						break;
				}
			}
		}


		/// <summary>
		/// lit le token courant
		/// </summary>
		/// <param name="token"></param>
		/// <returns></returns>
		protected Typ GetToken(out string token)
		{
		   	// -1 means the current line is used up, so a new one is read before tokenizing.
		   	if (m_nIndice == -1)
			{
				// lire une ligne
				LireLigne();
				if (m_sBuf == null)
				{ // fin de fichier
					token = null;
					return Typ.Fin;
				}
				// A '[' line is a tag header of the next game and ends move parsing; an empty line
				// is read as an end of line.
				if (m_sBuf.Length > 0 && m_sBuf[0] == '[')
				{
					token = null;
					return Typ.Fin;
				}
				m_nIndice = 0;
			}

		    char f = GetCChar ( m_sBuf, m_nIndice );
		    int k;
            Typ typ;
            switch ( f )
			{
				case '(': // début variante
					token	= null;
					typ = Typ.DebutVariante;
					k = m_nIndice+1;
					break;

				case ')': // fin variante
					token	= null;
					typ = Typ.FinVariante;
					k = m_nIndice+1;
					break;

				case ';':
					token	= null;
					typ = Typ.CommentLigne;
					k = m_nIndice+1;
					break;

				case '{':
					token = null;
					typ = Typ.DebutComment;
					k = m_nIndice+1;
					break;

				// The cursor is not advanced, so a further call sees '*' again and also returns
				// Fin.
				case '*':
					token= null;
					typ = Typ.Fin;
					return typ; // fin de la chaine lue 

				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
					// "1-0" and "1/2-1/2" start with '1' and end the game; other digits begin a
					// move number.
					if(f=='1')
					{ // 1-0 1/2 Resultats de la partie 
						if ( GetCChar ( m_sBuf,m_nIndice+1 ) == '-' )
						{ 
							token = null;
							typ = Typ.Fin;
							return typ;
						}

						if ( GetCChar ( m_sBuf,m_nIndice+1 ) == '/' )
						{
							token = null;
							typ = Typ.Fin;
							return typ;
						}
					}

					// Numero ...
					char c;
					k = m_nIndice+1;
					c = GetCChar(m_sBuf, k);
					while (c != 0 && c >= '0' && c <= '9')
					{
						c = GetCChar(m_sBuf, ++k);
					}
					// Dots after the number are consumed, so "12." and "12..." become a single
					// Numero token.
					while (c != 0 && c =='.')
					{
						c = GetCChar(m_sBuf, ++k);
					}
					// output
					token = m_sBuf.Substring(m_nIndice, k - m_nIndice);
					typ = Typ.Numero;
					break;

			    case '$':
			    	{
                        k = m_nIndice+1;
						char l = GetCChar(m_sBuf, k);
						while (l != 0 && l >= '0' && l <= '9')
						{
							l = GetCChar(m_sBuf, ++k);
						}
						// The token excludes the '$', so "$14" yields "14" for Convert.ToInt32; a
						// bare '$' gives an empty token, which Convert rejects.
						token = m_sBuf.Substring(m_nIndice+1, k - m_nIndice-1);
						typ = Typ.Dollar;

					    break;
			    	}
                case '!': 
                case '?':
                {
                    k = m_nIndice+1;
                    char l = GetCChar(m_sBuf, k);
                    // Handles two-character forms like "!?" or "??"; TransformeNag turns them into
                    // the digit string that the Dollar branch parses.
                    if ( l == '?' || l == '!')
                        ++k;
                    token = Move.TransformeNag(m_sBuf.Substring(m_nIndice, k-m_nIndice));
                    typ = Typ.Dollar;
                    break;
                }
                case 'a':
				case 'b':
				case 'c':
				case 'd':
				case 'e':
				case 'f':
				case 'g':
				case 'h':
				case 'R':
				case 'N':
				case 'B':
				case 'Q':
				case 'K':
				case 'O':
				case '0':
					// '0' starts a move only as "0-0"; any other '0' is taken as a "0-1" result
					// and ends the game.
					if(f=='0')
					{ // analyse pas très propre ??
						if (GetCChar(m_sBuf, m_nIndice+1) != '-' 
							||  GetCChar(m_sBuf, m_nIndice+2) != '0')
						{ // 1-0 Resultats de la partie 
							token = null;
							typ = Typ.Fin;
							return typ;
						}
					}
					// Coup ...
					k = m_nIndice+1;
					char d = GetCChar(m_sBuf, k);
					while (d != 0 && DansCoup(d))
					{
						d = GetCChar(m_sBuf, ++k);
					}
					// output
					token = m_sBuf.Substring(m_nIndice, k - m_nIndice);
					typ = Typ.Coup;
					break;

				case '\0':
					// End of line: -1 makes the next call read a new line.
					k = -1;
					token = null;
					typ = Typ.Vide;
					break;

				case ' ':
				case '\t':
					{
						k = m_nIndice+1;
						char e = GetCChar(m_sBuf, k);
						while (e == ' ' || e == '\t')
						{
							e = GetCChar(m_sBuf, ++k);
						}
						token = null;
						typ = Typ.Vide;
						break;
					}
				default:
					// Unknown characters end tokenizing with an error; the rest of the line is
					// returned as the token.
					token = m_sBuf.Substring(m_nIndice);
					return Typ.Erreur;
			}
            // déplacer le curseur dans la ligne
		    m_nIndice = k; 
		    return typ;
		}


        /// <summary>
        /// Ignorer le reste de la ligne courante
        /// </summary>
        protected void SauteLigne()
		{
			m_nIndice = -1;
		}

		/// <summary>
		/// Lire un commentaire sur plusieurs lignes
		/// </summary>
		protected void LireCommentaire(Position pos)
		{
			StringBuilder sb = new StringBuilder(1024);
			bool addBlank = false;
			while (true)
			{
				char c;
				int l = m_sBuf.Length;
				// Comments can span lines; a new line is read once the current one is used up.
				if (m_nIndice == -1 || m_nIndice>=l)
				{
					LireLigne();
					// A blank is owed between lines only if text has already been collected.
					if(sb.Length>0)
						addBlank = true;
					// en fin de fichier le commentaire s'arrête là, comme le texte des coups
					if (m_sBuf == null)
					{ // fin de fichier
						pos.Commentaire = sb.ToString();
						m_nIndice = -1;
						return;
					}
					m_nIndice = 0;
				}
				c = GetCChar(m_sBuf, m_nIndice);
				if (c == '}')
				{
					// The comment is stored on the current position, replacing any earlier one;
					// the cursor moves past '}'.
					pos.Commentaire = sb.ToString();
					m_nIndice++;
					return;
				}

				if (m_nIndice == m_sBuf.Length)
				{ 
					// fin de la ligne precedente
					if (m_nIndice == 0)	// Cela doit forcément être une ligne vide
						sb.Append(' ');	// pour ne pas mélanger les textes comme -> bla bla{Ligne 1
										//												  Ligne3}

					m_nIndice = -1;	// pour simuler la lecture d'une nouvelle ligne dans la prochaine iteration
									// sans perdre leibellé du texte
					continue;
				}

				// ajout d'un blanc pour ne ps mélanger mes textes
				if (addBlank)
				{
					sb.Append(' ');
					addBlank = false;
				}

                c = m_sBuf[m_nIndice++];

                // Only a leading space is skipped; a leading tab is kept.
                if (sb.Length == 0)
                {
                    // Ignorer le premier blanc
                    if (c == ' ')
                    {
                        continue;
                    }
                }

				sb.Append (c);

			}
		}


        /// <summary>
		/// Lire une ligne dans le source PGN
		/// </summary>
		/// <returns></returns>
		protected void LireLigne()
		{
			m_sBuf = _reader.ReadLine();
		}

        /// <summary>
        /// Retourne true si le caractère fait partie de la notation d'un coup ( abc ...)
        /// </summary>
        /// <param name="c">caractère à tester</param>
        /// <returns>true si le caractère est un élément du texte d'un coup</returns>
        protected static bool DansCoup(char c)
        {
            return g_valides.IndexOf(c) != -1;
        }

		/// <summary>
		/// retourne un caractère d'un string à un indice donné
		/// </summary>
		/// <param name="chaine"></param>
		/// <param name="indice"></param>
		/// <returns></returns>
		private static char GetCChar(string chaine, int indice)
		{
			return indice >= chaine.Length ? '\0' : chaine[indice];
		}


	}
}
