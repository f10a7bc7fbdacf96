/*
 * Holds the tag fields of a PGN game, converts its result between the enum and its text forms, and
 * scans a whole file for games without parsing their moves. ListGames matches tag lines through
 * ExtractHeader, gathers them in a GameInfo and, once the five fields checked by Complete are set
 * and a later line is not one of its seven tags, hands it with its start offset to a callback that
 * can stop the scan.
 */
using System;

namespace Torvovan.Chess
{
	/// <summary>
	/// Line stands for an unfinished game: GetResult turns it into "*", and SetResult chooses it
	/// for any text it does not recognise.
	/// </summary>
	public enum GameResult
	{
		WhiteWin = 0,
		Draw = 1,
		BlackWin = 2,
		Line = 3
	}

	/// <summary>
	/// Summary description for GameInfo.
	/// </summary>
	public class GameInfo
	{
		public GameInfo()
		{
			Reset();
		}

		public string White
		{
			set{_white = value;}
			get{return _white;}
		}
		
		public string Black
		{
			set{_black = value;}
			get{return _black;}
		}

		public string Date
		{
			set{_date = value;}
			get{return _date;}
		}

		public string Round
		{
			set{_round = value;}
			get{return _round;}
		}

		public string Site
		{
			set{_site = value;}
			get{return _site;}
		}

		public string Event
		{
			set{_event = value;}
			get{return _event;}
		}

		public GameResult Result
		{
			set{_result = value;}
			get{return _result;}
		}

		/// <summary>
		/// shortNotation only changes a draw, to ½-½; Game always writes the long form.
		/// </summary>
		public string GetResult(bool shortNotation)
		{
			switch(_result)
			{
				case GameResult.WhiteWin: return "1-0";
				case GameResult.BlackWin: return "0-1";
				case GameResult.Draw: return shortNotation ? "½-½" : "1/2-1/2";
				default:
					return "*";
			}
		}

		public void SetResult(string value)
		{
			if (value.CompareTo("1-0") == 0)
				_result = GameResult.WhiteWin;
			else if (value.CompareTo("0-1") == 0)
				_result = GameResult.BlackWin;
			else if((value.CompareTo("1/2-1/2") == 0) || (value.CompareTo("½-½") == 0))
				_result = GameResult.Draw;
			else
				_result = GameResult.Line;
		}

		/// <summary>
		/// Retourne vrai si toutes les informations ont ete renseignées
		/// </summary>
		public bool Complete
		{
			// Round and Result are not required.
			get{return _white != null && _black != null && _event != null && _site != null && _date != null;}
		}

		public void Reset()
		{
			_white = null;
			_black = null;
			_result = GameResult.Line;
			_site = null;
			_event = null;
			_round = null;
			_date = null;
			_headers = new System.Collections.Hashtable();
		}

		public int Offset
		{
			set{_offset = value;}
			get{return _offset;}
		}

		public System.Collections.Hashtable Headers
		{
			get {return _headers;}
		}

		#region Statics
		public delegate bool GameFoundEventHandler(GameInfo game , object userData);
		
		/// <summary>
		/// Offset is the position of the first line, since the last report, that held one of the
		/// seven tags read here; other tags such as FEN neither set the offset nor end a partial
		/// game. The callback gets a fresh object each time and may keep it; returning false ends
		/// the scan.
		/// </summary>
		public static void ListGames(string filename , GameFoundEventHandler proc , object userData)
		{
			using (MonReader r = new MonReader(filename))
			{
				int pos;
				string line = r.ReadLine(out pos);
				GameInfo info = new GameInfo();
				int offset = -1;
				while (line != null)
				{
					string val = ExtractHeader(line , "[White");
					if (val != null)
					{
						info.White = val;
						if(offset == -1) offset = pos;
					}
					else
					{
						val = ExtractHeader(line , "[Black");
						if(val != null)
						{
							info.Black = val;
							if(offset == -1) offset = pos;
						}
						else
						{
							val = ExtractHeader(line , "[Site");
							if(val != null)
							{
								info.Site = val;
								if(offset == -1) offset = pos;
							}
							else
							{
								val = ExtractHeader(line , "[Event");
								if(val != null)
								{
									info.Event = val;
									if(offset == -1) offset = pos;
								}
								else
								{
									val = ExtractHeader(line , "[Round");
									if(val != null)
									{
										info.Round = val;
										if(offset == -1) offset = pos;
									}
									else
									{
										val = ExtractHeader(line , "[Date");
										if(val != null)
										{
											info.Date = val;
											if(offset == -1) offset = pos;
										}
										else
										{
											val = ExtractHeader(line , "[Result");
											if(val != null)
											{
												info.SetResult(val);
												if(offset == -1) offset = pos;
											}
											else
											{
												// Games lacking one of the required tags are never
												// reported: at the first line that is no tag, their
												// tags are dropped.
												if (info.Complete)
												{
													info.Offset = offset;
													offset = -1;
													if (!proc(info , userData)) break;
													info = new GameInfo();
												}
												else if (line.Length == 0 || line[0] != '[')
												{
													info = new GameInfo();
													offset = -1;
												}
											}
										}
									}
								}
							}
						}
					}
					line = r.ReadLine(out pos);
				}
			}
		}

		/// <summary>
		/// Returns the quoted value only when the line starts, in any letter case, with headerStart
		/// followed by a space or tab. For "[Site "Paris"]" and "[Site" it checks index 5, then
		/// takes the text between the quotes at 6 and 12, giving Paris; "[SiteX" fails the index
		/// check.
		/// </summary>
		protected static string ExtractHeader(string line , string headerStart)
		{
			//on gere l'erreur a [White ];
			int l = headerStart.Length;
			if ((line.Length <= l) || ((line[l] != ' ') && (line[l] != '\t'))) 
				return null;

			int res = String.Compare(line , 0 , headerStart , 0 , l , true );
			if (res != 0) return null;

			int firstQuoteIndex = line.IndexOf('"' , l+1) + 1;
			if (firstQuoteIndex == 0) return null;

			int lastQuote = line.IndexOf('"' , firstQuoteIndex);
			if (lastQuote == -1) return null;

			return line.Substring(firstQuoteIndex , lastQuote - firstQuoteIndex);
		}

		#endregion

		#region Membres
		protected string				_white, _black, _date, _event, _round, _site;
		protected GameResult			_result;
		/// <summary>
		/// Byte position where the game's text starts in its file; Game loads from and saves at it.
		/// </summary>
		protected int					_offset;
		protected System.Collections.Hashtable	_headers;
		#endregion
	}
}
