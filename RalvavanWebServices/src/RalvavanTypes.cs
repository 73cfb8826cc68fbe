using System;
using System.Data;
using System.Windows.Forms;

using RALVAVAN.Message;

namespace Ralvavan.WebServices
{
	/// <summary>
	/// Summary description for RalvavanTypes.
	/// </summary>
	public class RalvavanTypes
	{

		public struct webList
		{
			public string engine;
			public string prefix;
			public string connection;
			public string site;
		}

		public webList[] info;

		/// <summary>
		/// Any failure replaces info with an empty array, so callers never see a null or partly
		/// filled list.
		/// </summary>
		public RalvavanTypes()
		{
			if(!getDatabaseInfo())
			{
				info = new webList[0];
			}
		}


		// This function gets the servers' list from the RALVAVAN Server
		private bool getDatabaseInfo()
		{

			bool isSuccess = false;
			
			// Up to three attempts. A row count of zero, or of 100 and above, ends the loop at
			// once without success. An "Error" table or an exception tries again.
			for(int j=0; j < 3; j++) //3 times to do until
			{	
				try
				{
						Ralvavan.WebServices.EnumDB_on_Ultidev.Service ultidevWS = new Ralvavan.WebServices.EnumDB_on_Ultidev.Service();
						using(DataSet ds = ultidevWS.RalvavanSQL())	
						{
							// get engine list
							info = new webList[ds.Tables[0].Rows.Count];
							using(DataTable dt = ds.Tables[0])	
							{	
								// normalize query, build arrays and make sure we build it in the same order
								if (dt.Rows.Count > 0 && dt.Rows.Count < 100)
								{
									if(dt.TableName == "Error") //Tranaction error by the UltiDev proxy.
									{
										MessageBox.Show("RALVAVAN Issue: Failed to get local RALVAVAN server list from the RALVAVAN Web Services. Issue# RalvavanWebservice 0806010832. \nSolution: Make sure your Intranet setting of Internet Explore is allowed. Also if this is the first time this application is launched, try again after your security software has granted this application to run. If the problem persists, try with your firewall and anti-virus software turned off. It could have been blocked by your firewall setting.");
										isSuccess = false;
									}
									else
									{
										int i = 0;
										foreach(DataRow dr in dt.Rows)
										{
											// info was sized from this same row count, so i stays
											// in range.
											if( i < info.Length)
											{
												info[i].engine = dr["Engine"].ToString();
												info[i].prefix = dr["Prefix"].ToString();
												info[i].connection = dr["Connection"].ToString();
												info[i].site = dr["Site"].ToString();
											}

											i++;
										}

										isSuccess = true;
										break;
									}
								}
								else
								{
									isSuccess = false;
									break;
								}

							} //end processing data table
						}//end dataset
				}
				catch(Exception x)
				{
					isSuccess = false;

					MessageBox.Show(iMindMessages.n17(x.Message));	
					iMindMessages.sendErrorEmailToRALVAVAN("RALVAVAN Error:Issue while trying to retrieve the sever list from RALVAVAN Services, Error #0907221140", "[Add your message here...] " + iMindMessages.n17(x.Message));

				}

				// Reached only when the attempt did not break out, so the 3 s pause also follows
				// the last failed attempt.
				System.Threading.Thread.Sleep(3000);// Wait 3 sec till next retry

			}//end trying to get the sever list 3 times

			if(!isSuccess)	//if it is not successful for all 3 times to repeat to pull data from UltiDev
			{
				// Shown once after all attempts, not per attempt.
				iMindMessages.showFlashMessage("Warning #0907221141:" + iMindMessages.n21, 3000, 100d);
			}


			return isSuccess;
		}


	}//end main class



}//end namespace
