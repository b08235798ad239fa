/*
 * Builds spreadsheet reports of the active venue's reservations, each grouped by one attribute
 * such as employee, booking account, business source, country, room, rate, status or voucher. Each
 * public report method sets the report name, title and description lines. It then either queries
 * one chosen value through printReservationListData, or runs one query with fetchReservationData,
 * splits the rows by a key column and prints the groups in the order of the matching cached list.
 * whereString, getStatusWhereString and getExtraFiledsSQLStr build the SQL, and
 * printReservationRows reads each result row by position, so the select list, the headers from
 * printReportHeader and the row reader must keep the same column order. Instance fields carry the
 * sheet row, the date range bound as query parameters, and running totals that printGrandTotal
 * writes once at the end.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Enums;
using Infrastructure.Common.Models;
using Infrastructure.Common.Models.SdlReportModels;
using Infrastructure.Common.Structs;
using Logging;
using BelraBex;

namespace TorteBex.Reservations
{
	/// <summary>
	/// Totals, the row cursor and the description list are only added to or advanced here and never
	/// reset. Anything a report writes therefore builds on whatever earlier calls on the same
	/// instance left behind.
	/// </summary>
	public class ReservationBy
	{
		/// <summary>
		/// Sheet that every report method replaces with a new one titled after the report; all the
		/// print methods write into it.
		/// </summary>
		private ClosedXML mExcelView;
		/// <summary>
		/// Sheet column cursor. printReportHeader sets it to 1 before and after the header row, and
		/// printReservationRows sets it to 1 at the start of every data row.
		/// </summary>
		private int mCol;
		/// <summary>
		/// Sheet row cursor; it only moves forward. printReservationRows adds one before each
		/// group's header, which leaves a blank row after the previous group total. For the first
		/// group it moves from 0 to row 1.
		/// </summary>
		private int mRow;

		/// <summary>
		/// Starts at -1; fetchReservationData sets it back to -1 for every report other than the
		/// reservation status report.
		/// </summary>
		private int mReservationStatus = -1;

		/// <summary>
		/// Report title handed to ReportConverter together with the finished sheet.
		/// </summary>
		private string header;

		/// <summary>
		/// Lines handed to ReportConverter with the sheet. Each report method appends its title and
		/// three fixed sentences, and nothing here clears the list.
		/// </summary>
		private List<string> description = new List<string>();

		private DateTime mStartDate;
		private DateTime mEndDate;
		/// <summary>
		/// Drives column layout in printReportHeader, whereString and getTotalIndex, whether the
		/// Booked By and Voucher columns appear, and which grand total is written.
		/// </summary>
		private WebReportName mReportName;
		/// <summary>
		/// Running report totals. After each group, printReservationRows adds that group's package,
		/// accommodation, extras, conference, charges, payments, expenses, refund, levy,
		/// commission, bed-night, room-night, adult and child sums to the matching field. The grand
		/// total rows read them.
		/// </summary>
		private decimal mTotalPackage;
		private decimal mTotalPackageExtras;
		private decimal mTotalAccom;
		private decimal mTotalConf;
		private decimal mTotalNonTaxCharges;
		private decimal mTotalCharges;
		private decimal mTotalRevenue;
		private decimal mTotalPayments;
		private decimal mTotalTax;
		private decimal mTotalExpenses;
		private decimal mTotalRefund;
		private decimal mTotalLevies;
		private decimal mTotalCommissions;
		private decimal mTotalBeds;
		private decimal mTotalRooms;
		private int mTotalAdults;
		private int mTotalChildren;
		/// <summary>
		/// Set true at the end of the first header row. From then on column formats and widths are
		/// not applied again, and later group headers only rewrite the labels.
		/// </summary>
		private bool mHeaderColumnsFormatted;
		/// <summary>
		/// Copy of the struct's BookedByContact flag, kept so getTotalIndex can move the total
		/// label one column to the right when the contact column is shown.
		/// </summary>
		private bool mBookedByContact;


		#region Reports
		/// <summary>
		/// Lists reservations grouped by employee. pCreatedEmployee true groups by the user who
		/// created the reservation, false by the responsible user. pEmployee of -1 lists all
		/// employees; any other ID limits the query to that user.
		/// </summary>
		public async Task<ReportModel> ReservationByEmployeeReport(DateTime pStartDate, DateTime pEndDate, int pEmployee,
			bool pCreatedEmployee, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.Employee;
			header = "Reservation By Employee";
			description.Add("Reservation By Employee");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Employee");

			// Qualified column, used for the SQL filter and the ORDER BY; the unqualified name
			// below finds the same column in the result table.
			string lDBField = pCreatedEmployee == true ? "SdReservations.UserID" : "SdReservations.Responsible_UserID";
			// -1 means no single employee was chosen.
			if (pEmployee != -1)
			{
				// One filtered query, printed as a single group titled with the user's display
				// name; printReservationListData sets the date range itself.
				await printReservationListData(pStartDate, pEndDate, pReservationByStruct, " AND " + lDBField + " = " + pEmployee, lDBField,
					SdlUser.UserDisplayName(pEmployee));
			}
			else
			{
				// This path fetches directly, so it widens the range here. For example, an end
				// date of the 10th at 00:00 becomes the 10th at 23:59:59, which includes the whole
				// last day.
				mStartDate = pStartDate;
				mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
				// Empty filter, with the employee column as ORDER BY. whereString also appends
				// that column to the select list, which is where IndexOf finds it below.
				DataTable dr = await fetchReservationData(pReservationByStruct, "", lDBField);
				// Passed by ref to every printReservationRows call, so only the report's first
				// data row applies the date and text column formats.
				bool lFirst = true;
				if (dr.Rows != null && dr.Rows.Count > 0)
				{
					string lEmployeeField = pCreatedEmployee == true ? "UserID" : "Responsible_UserID";
					// Buckets rows by employee ID. Inside each bucket the rows keep the query's
					// order.
					Dictionary<int, List<DataRow>> rowsByEmployee = new Dictionary<int, List<DataRow>>();
					int employeeIndex = dr.Columns.IndexOf(lEmployeeField);
					foreach (DataRow row in dr.Rows)
					{
						int emp = DBUtils.SQLObjectGetId(row[employeeIndex]);
						if (!rowsByEmployee.ContainsKey(emp))
						{
							rowsByEmployee[emp] = new List<DataRow>();
						}
						rowsByEmployee[emp].Add(row);
					}
					// Groups print in the order of the cached user list, not in query order. Rows
					// whose employee has no cache entry, or whose display name is empty, are never
					// printed and are left out of the totals.
					foreach (SdlUserModel user in SdlCache.Users)
					{
						if (rowsByEmployee.TryGetValue(user.UserID, out List<DataRow> employeeRows))
						{
							string lEmployeeName = SdlUser.UserDisplayName(user.UserID);
							if (!String.IsNullOrEmpty(lEmployeeName))
							{
								printReservationRows(employeeRows, lEmployeeName, pReservationByStruct, ref lFirst);
							}
						}
					}
				}
			}
			// Revenue-list CMS layouts write no grand total. The custom revenue list uses the
			// shorter custom row, and every other report name gets the full grand total rows.
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			// The converter receives the caller's original dates, not the widened end date held in
			// mEndDate.
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups reservations by the booked-by account (Other_AccountID). pBookedBy above 0
		/// selects one account. Otherwise pAll takes every reservation, and without pAll the guest,
		/// account and company flags choose which account kinds the SQL returns.
		/// </summary>
		public async Task<ReportModel> ReservationByBookedByReport(DateTime pStartDate, DateTime pEndDate, int pBookedBy, bool pUseRepServer,
			bool pAll, bool pAccount, bool pCompany, bool pGuest, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.BookedBy;
			// Stored before anything is printed, because getTotalIndex reads this field, not the
			// struct, when placing group and grand totals.
			mBookedByContact = pReservationByStruct.BookedByContact;
			header = "Reservation By Booked By";
			description.Add("Reservation By Booked By");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Booked By");
			mStartDate = pStartDate;
			mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
			string lExtraSQLString;
			// Only a positive pBookedBy narrows the SQL to one account; 0 and -1 fall through to
			// the kind flags.
			if (pBookedBy > 0)
			{
				// The SQL takes just this account, but processBookedByGroup still applies its type
				// test. With pAll false, a chosen Company account prints only when pAccount is
				// also set.
				lExtraSQLString = " AND SdReservations.Other_AccountID = " + pBookedBy;
			}
			else if (pAll)
			{
				lExtraSQLString = "";
			}
			else
			{
				List<string> lExtraParts = new List<string>();
				// A null booked-by account marks a guest booking.
				if (pGuest)
				{
					lExtraParts.Add("SdReservations.Other_AccountID IS NULL");
				}

				// Consortium accounts are added whatever the flags say.
				lExtraParts.Add("acct_bookedby.AccountTypeID = " + (int)eAccountType.Consortium);

				if (pAccount)
				{
					lExtraParts.Add("acct_bookedby.AccountTypeID = " + (int)eAccountType.Company);
				}

				if (pCompany)
				{
					// Accounts whose type is neither Company nor Consortium.
					lExtraParts.Add("(acct_bookedby.AccountTypeID <> " + (int)eAccountType.Company +
									 " AND acct_bookedby.AccountTypeID <> " + (int)eAccountType.Consortium +
									 " AND acct_bookedby.AccountTypeID IS NOT NULL)");
				}

				// The parts are ORed inside one AND. With pGuest and pCompany set, for example,
				// this gives AND (no account OR consortium type OR (type not Company and not
				// Consortium and not null)).
				lExtraSQLString = lExtraParts.Count > 0 ? " AND (" + string.Join(" OR ", lExtraParts) + ")" : " AND 1=0";
			}

			// Ordered by Other_AccountID, which whereString appends to the select list so that it
			// can be read back below.
			DataTable dr = await fetchReservationData(pReservationByStruct, lExtraSQLString, "SdReservations.Other_AccountID");
			if (dr.Rows != null && dr.Rows.Count > 0)
			{
				// Organize data by BookedBy account
				var accountLookup = new Dictionary<int, AccountsStruct>();
				var rowsByAccount = new Dictionary<int, List<DataRow>>();

				// The grouping keys come from the appended ordering column, which is named
				// Other_AccountID in the result table.
				int bookedByIndex = dr.Columns.IndexOf("Other_AccountID");
				foreach (DataRow row in dr.Rows)
				{
					int accountID = DBUtils.SQLObjectGetId(row[bookedByIndex]);
					if (!rowsByAccount.ContainsKey(accountID))
					{
						rowsByAccount[accountID] = new List<DataRow>();
					}

					rowsByAccount[accountID].Add(row);
				}

				// Build account lookup for filtering
				foreach (AccountsStruct account in SdlCache.Accounts)
				{
					// Holds every cached account, active or not; if an ID appears twice, the last
					// entry wins.
					accountLookup[account.mAccountID] = account;
				}

				// One first-row flag is shared by the guest group and all account groups.
				bool lFirst = true;
				
				// Guest (NULL account) first if applicable
				if (rowsByAccount.TryGetValue(-1, out List<DataRow> guestRowsValue))
				{
					// Key -1 makes processBookedByGroup treat this as the guest group and print
					// it, titled Guest, only when pAll or pGuest is set.
					processBookedByGroup(-1, guestRowsValue, pBookedBy, pAll, pGuest, pAccount, pCompany, pReservationByStruct,
						accountLookup, ref lFirst);
				}

				// Account groups print in cache order after the guest group. A group whose account
				// ID is not in SdlCache.Accounts is never reached.
				foreach (AccountsStruct account in SdlCache.Accounts)
				{
					if (rowsByAccount.TryGetValue(account.mAccountID, out List<DataRow> accountGroupRows))
					{
						processBookedByGroup(account.mAccountID, accountGroupRows, pBookedBy, pAll, pGuest, pAccount, pCompany,
							pReservationByStruct, accountLookup, ref lFirst);
					}
				}
			}

			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}

			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by business source (ReferalID). -1 lists every cached source. Any other ID prints
		/// just that source, and an ID missing from the cache prints no rows.
		/// </summary>
		public async Task<ReportModel> ReservationByBusinessSourceReport(DateTime pStartDate, DateTime pEndDate,
			int pBusSource, bool pUseRepServer, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.BusinessSource;
			header = "Reservation By Business Source";
			description.Add("Reservation By Business Source");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Business Source");
			// A single source is printed only when it exists in SdlCache.Referals.
			if (pBusSource != -1)
			{
				SdlReferalModel lReferal = SdlCache.Referals.Find(r => r.ReferalID == pBusSource);
				if (lReferal != null)
				{
					await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
					   " AND SdReservations.ReferalID = " + pBusSource,
					   "SdReservations.ReferalID", lReferal.Name);
				}
			}
			else
			{
				mStartDate = pStartDate;
				mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
				// Rows whose source ID has no entry in SdlCache.Referals are not printed and are
				// not added to the totals.
				DataTable dr = await fetchReservationData(pReservationByStruct, "", "SdReservations.ReferalID");
				bool lFirst = true;
				if (dr.Rows != null && dr.Rows.Count > 0)
				{
					Dictionary<int, List<DataRow>> rowsByReferral = new Dictionary<int, List<DataRow>>();
					int referralIndex = dr.Columns.IndexOf("ReferalID");
					foreach (DataRow row in dr.Rows)
					{
						int referralID = DBUtils.SQLObjectGetId(row[referralIndex]);
						if (!rowsByReferral.ContainsKey(referralID))
						{
							rowsByReferral[referralID] = new List<DataRow>();
						}
						rowsByReferral[referralID].Add(row);
					}
					// Sources print in the order of the cached list.
					foreach (SdlReferalModel referral in SdlCache.Referals)
					{
						if (rowsByReferral.TryGetValue(referral.ReferalID, out List<DataRow> referralRows))
						{
							printReservationRows(referralRows, referral.Name, pReservationByStruct, ref lFirst);
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by market category. The title takes the active venue's ReservationText1 text.
		/// Only active categories are matched, both for a single pick and when listing all. A null
		/// category cache prints nothing.
		/// </summary>
		public async Task<ReportModel> ReservationByResText1Report(DateTime pStartDate, DateTime pEndDate, int pResText1,
			bool pUseRepServer, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.UserDefined;
			header = "Reservation By " + SdlCache.ActiveVenue.ReservationText1;
			description.Add("Reservation By " + SdlCache.ActiveVenue.ReservationText1);
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By " + SdlCache.ActiveVenue.ReservationText1);
			if (SdlCache.MarketCategories != null)
			{
				if (pResText1 != -1)
				{
					// An inactive category ID is treated like an unknown one: no rows are printed.
					SdlMarketCategoryModel lMarketCategory = SdlCache.MarketCategories.Find(m => m.MarketCategoryID == pResText1 && m.IsActive);
					if (lMarketCategory != null)
					{
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
							" AND SdReservations.MarketCategoryID = " + pResText1,
							"SdReservations.MarketCategoryID", lMarketCategory.Name);
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					DataTable dr = await fetchReservationData(pReservationByStruct, "", "SdReservations.MarketCategoryID");
					bool lFirst = true;
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> rowsByMarketCategory = new Dictionary<int, List<DataRow>>();
						int marketCategoryIndex = dr.Columns.IndexOf("MarketCategoryID");
						foreach (DataRow row in dr.Rows)
						{
							int marketCategoryID = DBUtils.SQLObjectGetId(row[marketCategoryIndex]);
							if (!rowsByMarketCategory.ContainsKey(marketCategoryID))
							{
								rowsByMarketCategory[marketCategoryID] = new List<DataRow>();
							}
							rowsByMarketCategory[marketCategoryID].Add(row);
						}
						foreach (SdlMarketCategoryModel marketCategory in SdlCache.MarketCategories)
						{
							// Inactive categories are skipped, along with their rows and totals.
							if (marketCategory.IsActive && rowsByMarketCategory.TryGetValue(marketCategory.MarketCategoryID, out List<DataRow> marketCategoryRows))
							{
								printReservationRows(marketCategoryRows, marketCategory.Name, pReservationByStruct, ref lFirst);
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by the guest contact's country (gc.CountryID). A null country cache prints
		/// nothing. The all-countries query drops guests with no country, and groups print in
		/// SdlCache.Countries order.
		/// </summary>
		public async Task<ReportModel> ReservationByNationalityReport(DateTime pStartDate, DateTime pEndDate, int pNationality,
			bool pUseRepServer, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.Nationality;
			header = "Reservation By Nationality";
			description.Add("Reservation By Nationality");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Nationality");

			// gc is the guest contact, joined to SdReservations.ContactID in whereString.
			if(SdlCache.Countries != null)
			{
				if (pNationality != -1)
				{
					SdlCountryModel lCountry = SdlCache.Countries.Find(c => c.ID == pNationality);
					if (lCountry != null)
					{
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
						   " AND gc.CountryID = " + pNationality,
						   "gc.CountryID", lCountry.Name);
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					// IS NOT NULL keeps guests with no country out of the result, so the grouping
					// below only sees real country IDs.
					DataTable dr = await fetchReservationData(pReservationByStruct, " AND gc.CountryID IS NOT NULL", "gc.CountryID");
					bool lFirst = true;
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> rowsByNationality = new Dictionary<int, List<DataRow>>();
						int nationalityIndex = dr.Columns.IndexOf("CountryID");
						foreach (DataRow row in dr.Rows)
						{
							int nationality = DBUtils.SQLObjectGetId(row[nationalityIndex]);
							if (!rowsByNationality.ContainsKey(nationality))
							{
								rowsByNationality[nationality] = new List<DataRow>();
							}
							rowsByNationality[nationality].Add(row);
						}
						for (int i = 0; i < SdlCache.Countries.Count; i++)
						{
							// Countries are walked by index, and each country is looked up once
							// among the grouped rows.
							if (rowsByNationality.TryGetValue(SdlCache.Countries[i].ID, out List<DataRow> nationalityRows))
							{
								printReservationRows(nationalityRows, SdlCache.Countries[i].Name, pReservationByStruct, ref lFirst);
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by the paying account (Agent_AccountID). pBookedBy above 0 narrows the SQL to
		/// that account. Account kinds are filtered per group by pAll, pAccount and pCompany, and
		/// guest reservations print only under pAll.
		/// </summary>
		public async Task<ReportModel> ReservationByPayResponsibilityReport(DateTime pStartDate, DateTime pEndDate, int pBookedBy,
			bool pUseRepServer, bool pAll, bool pAccount, bool pCompany, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.PayResponsibility;
			header = "Reservation By Pay Responsibility";
			description.Add("Reservation By Pay Responsibility");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Pay Responsibility");
			mStartDate = pStartDate;
			mEndDate = pEndDate.AddDays(1).AddSeconds(-1);

			// Unlike the Booked By report, this lookup holds only active accounts and keeps the
			// first entry for a repeated ID. Groups for inactive accounts are therefore skipped in
			// processPayRespGroup.
			var payRespLookup = new Dictionary<int, AccountsStruct>();
			foreach (var account in SdlCache.Accounts)
			{
				if (account.mIsActive && !payRespLookup.ContainsKey(account.mAccountID))
				{
					payRespLookup[account.mAccountID] = account;
				}
			}

			// No kind filter in SQL here; every paying account comes back and the flags are
			// applied group by group.
			string lExtraSQLString = pBookedBy > 0 ? " AND SdReservations.Agent_AccountID = " + pBookedBy : "";
			DataTable dr = await fetchReservationData(pReservationByStruct, lExtraSQLString, "SdReservations.Agent_AccountID");
			if (dr.Rows != null && dr.Rows.Count > 0)
			{
				Dictionary<int, List<DataRow>> rowsByAccount = new Dictionary<int, List<DataRow>>();
				int accountIndex = dr.Columns.IndexOf("Agent_AccountID");
				foreach (DataRow row in dr.Rows)
				{
					int accountID = DBUtils.SQLObjectGetId(row[accountIndex]);
					if (!rowsByAccount.ContainsKey(accountID))
					{
						rowsByAccount[accountID] = new List<DataRow>();
					}
					rowsByAccount[accountID].Add(row);
				}

				bool lFirst = true;
				
				// Guest (NULL account) first if applicable
				if (rowsByAccount.TryGetValue(-1, out List<DataRow> guestRows))
				{
					// Rows with no paying account are looked up under key -1 and printed first,
					// titled Guest.
					processPayRespGroup(-1, guestRows, pBookedBy, pAll, pAccount, pCompany, pReservationByStruct, payRespLookup, ref lFirst);
				}

				foreach (AccountsStruct account in SdlCache.Accounts)
				{
					if (rowsByAccount.TryGetValue(account.mAccountID, out List<DataRow> accountGroupRows))
					{
						processPayRespGroup(account.mAccountID, accountGroupRows, pBookedBy, pAll, pAccount, pCompany, pReservationByStruct, payRespLookup, ref lFirst);
					}
				}
			}

			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by the guest's postal province text, limited to contacts whose postal country is
		/// pCountry. Nothing is queried unless that country is cached and has divisions. On a fresh
		/// instance the sheet then stays empty, since printGrandTotal finds every total at zero.
		/// </summary>
		public async Task<ReportModel> ReservationByProvinceReport(DateTime pStartDate, DateTime pEndDate, int pCountry, int pProvince,
			bool pUseRepServer, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.ProvinceState;
			header = "Reservation By Province/State";
			description.Add("Reservation By Province/State");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Province/State");
			// The country picks which division list supplies group names and order.
			SdlCountryModel selectedCountry = SdlCache.Countries.Find(c => c.ID == pCountry);
			if (selectedCountry != null && selectedCountry.HasDivisions)
			{
				if (pProvince != -1)
				{
					SdlDivisionModel division = selectedCountry.Divisions.Find(d => d.ID == pProvince);
					if (division != null)
					{
						// The province is matched as text, so the division name must equal the
						// stored AddressPostalProv value exactly. The country condition keeps
						// same-named provinces of other countries out.
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
						   " AND gc.AddressPostalProv IS NOT NULL AND gc.AddressPostalProv = " + DBUtils.SQLString(division.Name, false) + " AND gc.AddressPostalCntryID = " +
						   selectedCountry.ID,
						   "gc.AddressPostalProv", division.Name);
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					// Restricts to guests with a postal province in the chosen country, ordered by
					// that province text.
					DataTable dr = await fetchReservationData(pReservationByStruct,
						" AND gc.AddressPostalProv IS NOT NULL AND gc.AddressPostalCntryID = " + selectedCountry.ID, "gc.AddressPostalProv");
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						// Keys are the raw province strings. Dictionary's default comparer is
						// case-sensitive, so a stored 'north' does not match a division named
						// 'North', and those rows are not printed.
						Dictionary<string, List<DataRow>> rowsByProvince = new Dictionary<string, List<DataRow>>();
						int provinceIndex = dr.Columns.IndexOf("AddressPostalProv");
						foreach (DataRow row in dr.Rows)
						{
							string province = DBUtils.SQLObjectGetString(row[provinceIndex]);
							if (!rowsByProvince.ContainsKey(province))
							{
								rowsByProvince[province] = new List<DataRow>();
							}
							rowsByProvince[province].Add(row);
						}
						bool lFirst = true;
						foreach (SdlDivisionModel division in selectedCountry.Divisions)
						{
							// Divisions print in the order of the country's division list.
							if (rowsByProvince.TryGetValue(division.Name, out List<DataRow> provinceRows))
							{
								printReservationRows(provinceRows, division.Name, pReservationByStruct, ref lFirst);
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by the reserved product, limited to accommodation and conference product types. A
		/// single pick must be an active product. For all rooms, the SQL requires an active product
		/// and the loop checks activity and type again before printing a group.
		/// </summary>
		public async Task<ReportModel> ReservationByRoomReport(DateTime pStartDate, DateTime pEndDate, int pRoom, bool pUseRepServer,
			ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.Room;
			header = "Reservation By Room";
			description.Add("Reservation By Room");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Room");
			if (SdlCache.Products != null)
			{
				if (pRoom != -1)
				{
					// An inactive or unknown product ID prints nothing.
					SdhProductModel lProduct = SdlCache.Products.Find(p => p.ProductID == pRoom && p.IsActive);
					if (lProduct != null)
					{
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
						   " AND SdReservations.ProductID = " + pRoom +
						   " AND (pt_prod.ProductTypeType = " + (int)eProductType.Accommodation + " OR pt_prod.ProductTypeType = " + (int)eProductType.Conference + ")",
						   "SdReservations.ProductID", (lProduct.Name + " - " + lProduct.Description));
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					// pt_prod and p_prod are the reservation's product type and product, joined in
					// whereString; only active accommodation or conference products remain.
					string lExtraSQLString = " AND (pt_prod.ProductTypeType = " + (int)eProductType.Accommodation + " OR pt_prod.ProductTypeType = " +
											 (int)eProductType.Conference + ") AND p_prod.IsActive = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true);
					DataTable dr = await fetchReservationData(pReservationByStruct, lExtraSQLString, "SdReservations.ProductID");
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> rowsByRoom = new Dictionary<int, List<DataRow>>();
						int roomIndex = dr.Columns.IndexOf("ProductID");
						foreach (DataRow row in dr.Rows)
						{
							int room = DBUtils.SQLObjectGetId(row[roomIndex]);
							if (!rowsByRoom.ContainsKey(room))
							{
								rowsByRoom[room] = new List<DataRow>();
							}
							rowsByRoom[room].Add(row);
						}
						bool lFirst = true;
						foreach (SdhProductModel product in SdlCache.Products)
						{
							if (product.IsActive)
							{
								// The type check goes through SdhProduct by product ID, not
								// through the SQL result.
								if (SdhProduct.IsAccommodation(product.ProductID) || SdhProduct.IsConference(product.ProductID))
								{
									if (rowsByRoom.TryGetValue(product.ProductID, out List<DataRow> roomRows))
									{
										// The group title joins name and description. For example,
										// a product named 12 with description Sea View becomes '12
										// - Sea View'.
										printReservationRows(roomRows, (product.Name + " - " + product.Description), pReservationByStruct, ref lFirst);
									}
								}
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by the product type of the reserved product, using only active accommodation or
		/// conference types.
		/// </summary>
		public async Task<ReportModel> ReservationByRoomTypeReport(DateTime pStartDate, DateTime pEndDate, int pRoomType, bool pUseRepServer, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.RoomType;
			header = "Reservation By Room Type";
			description.Add("Reservation By Room Type");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Room Type");
			if (SdlCache.ProductTypes != null)
			{
				if (pRoomType != -1)
				{
					// The chosen type must be active and of the accommodation or conference kind;
					// otherwise nothing is printed.
					SdhProductTypeModel lProductType = SdlCache.ProductTypes.Find(pt =>
						pt.ProductTypeID == pRoomType && pt.IsActive && (pt.IsAccommodation || pt.IsConference));
					if (lProductType != null && SdlCache.Products != null)
					{
						// A single type is filtered through the IDs of its active products. For
						// example, products 4 and 9 give ProductID IN (4,9).
						List<string> lProductIDList = new List<string>();
						foreach (SdhProductModel product in SdlCache.Products)
						{
							if (product.IsActive && product.ProductTypeID == lProductType.ProductTypeID)
							{
								lProductIDList.Add(product.ProductID.ToString());
							}
						}
						// A type with no active products runs no query and prints nothing.
						if (lProductIDList.Count > 0)
						{
							await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
								" AND SdReservations.ProductID IN (" + string.Join(",", lProductIDList) + ")", "SdReservations.ProductID", lProductType.Name);
						}
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					string lExtraSQLString = " AND (pt_prod.ProductTypeType = " + (int)eProductType.Accommodation + " OR pt_prod.ProductTypeType = " +
				                          (int)eProductType.Conference + ") AND p_prod.IsActive = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true);
					// Ordered by pt_prod.ProductTypeID, which is appended to the select list and
					// read back below as ProductTypeID.
					DataTable dr = await fetchReservationData(pReservationByStruct, lExtraSQLString, "pt_prod.ProductTypeID");
					bool lFirst = true;
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> rowsByRoomType = new Dictionary<int, List<DataRow>>();
						int roomTypeIndex = dr.Columns.IndexOf("ProductTypeID");
						foreach (DataRow row in dr.Rows)
						{
							int roomType = DBUtils.SQLObjectGetId(row[roomTypeIndex]);
							if (!rowsByRoomType.ContainsKey(roomType))
							{
								rowsByRoomType[roomType] = new List<DataRow>();
							}
							rowsByRoomType[roomType].Add(row);
						}
						foreach (SdhProductTypeModel productType in SdlCache.ProductTypes)
						{
							if (productType.IsActive)
							{
								if (productType.IsAccommodation || productType.IsConference)
								{
									
									// Types print in cache order; each type's rows come from all
									// its active products together.
									if (rowsByRoomType.TryGetValue(productType.ProductTypeID, out List<DataRow> roomTypeRows))
									{
										printReservationRows(roomTypeRows, productType.Name, pReservationByStruct, ref lFirst);
									}
								}
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by reservation status. Single picks and the all-statuses list both use only
		/// active statuses.
		/// </summary>
		public async Task<ReportModel> ReservationByStatusReport(DateTime pStartDate, DateTime pEndDate, int pReservationStatus, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.ReservationStatuses;
			header = "Reservation By Reservation Status";
			description.Add("Reservation By Reservation Status");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Reservation Status");
			if (SdlCache.ReservationStatuses != null)
			{
				if (pReservationStatus != -1)
				{
					// An inactive or unknown status ID prints nothing.
					SdlReservationStatusModel lReservationStatus =
						SdlCache.ReservationStatuses.Find(r => r.ReservationStatusID == pReservationStatus && r.IsActive);
					if (lReservationStatus != null)
					{
						// This filter is ANDed with the status flags from getStatusWhereString. A
						// chosen status whose flag is off therefore returns only tentative
						// reservations, or none when Tentative is off too.
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
						   " AND SdReservations.ReservationStatusID = " + pReservationStatus,
						   "SdReservations.ReservationStatusID", lReservationStatus.Description);
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					DataTable dr = await fetchReservationData(pReservationByStruct, "", "SdReservations.ReservationStatusID");
					bool lFirst = true;
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> rowsByResStatus = new Dictionary<int, List<DataRow>>();
						int resStatusIndex = dr.Columns.IndexOf("ReservationStatusID");
						foreach (DataRow row in dr.Rows)
						{
							int resStatus = DBUtils.SQLObjectGetId(row[resStatusIndex]);
							if (!rowsByResStatus.ContainsKey(resStatus))
							{
								rowsByResStatus[resStatus] = new List<DataRow>();
							}
							rowsByResStatus[resStatus].Add(row);
						}
						foreach (SdlReservationStatusModel reservationStatus in SdlCache.ReservationStatuses)
						{
							// Inactive statuses are skipped, even if rows carry them.
							if (reservationStatus.IsActive && rowsByResStatus.TryGetValue(reservationStatus.ReservationStatusID,
							                                   out List<DataRow> resStatusRows))
							{
								printReservationRows(resStatusRows, reservationStatus.Description, pReservationByStruct, ref lFirst);
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups reservations by reservation type, and conference-typed reservations separately by
		/// conference type. pIncCompTypes decides whether complimentary reservation types are
		/// listed.
		/// </summary>
		public async Task<ReportModel> ReservationByTypeReport(DateTime pStartDate, DateTime pEndDate, int pType, bool pUseRepServer, bool pIncCompTypes, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.ReservationType;
			header = "Reservation By Reservation Type";
			description.Add("Reservation By Reservation Type");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Reservation Type");
			// Set up front because the all-types path below calls fetchReservationData directly
			// and needs the range already in place.
			mStartDate = pStartDate;
			mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
			if (SdlCache.ResTypes != null)
			{
				if (pType != -1)
				{
					// | binds tighter than &&, so this reads: ID matches, and active, and (not
					// complimentary | pIncCompTypes). A complimentary type matches only when
					// pIncCompTypes is true.
					SdlReservationTypeModel lReservationType =
						SdlCache.ResTypes.Find(r => r.ReservationTypeID == pType && r.IsActive && !r.IsComplimentary | pIncCompTypes);
					if (lReservationType != null)
					{
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
						   " AND SdReservations.ReservationTypeID = " + pType + " AND SdReservations.ConferenceTypeID IS NULL",
						   "SdReservations.ReservationTypeID", lReservationType.Description);
					}
					else if (SdlCache.ConferenceTypes != null)
					{
						SdlConferenceTypeModel conftype = SdlCache.ConferenceTypes.Find(r => r.ConferenceTypeID == pType && r.IsActive);
						if (conftype != null)
						{
							await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
								" AND SdReservations.ConferenceTypeID = " + pType,
								"SdReservations.ConferenceTypeID", conftype.Name);
						}
					}
				}
				else
				{
					// First pass: reservations with no conference type, grouped by reservation
					// type.
					DataTable dr = await fetchReservationData(pReservationByStruct, " AND SdReservations.ConferenceTypeID IS NULL", "SdReservations.ReservationTypeID");
					// One flag covers both passes, so only the report's first row sets the column
					// formats.
					bool first = true;
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> rowsByType = new Dictionary<int, List<DataRow>>();
						int typeIndex = dr.Columns.IndexOf("ReservationTypeID");
						foreach (DataRow row in dr.Rows)
						{
							int type = DBUtils.SQLObjectGetId(row[typeIndex]);
							if (!rowsByType.ContainsKey(type))
							{
								rowsByType[type] = new List<DataRow>();
							}
							rowsByType[type].Add(row);
						}
						foreach (SdlReservationTypeModel reservationType in SdlCache.ResTypes)
						{
							// Complimentary types print only when pIncCompTypes is true, using the
							// same precedence as the single-type search above.
							if (reservationType.IsActive && !reservationType.IsComplimentary | pIncCompTypes)
							{
								if (rowsByType.TryGetValue(reservationType.ReservationTypeID, out List<DataRow> typeRows))
								{
									printReservationRows(typeRows, reservationType.Description, pReservationByStruct, ref first);
								}
							}
						}
					}
					if (SdlCache.ConferenceTypes != null)
					{
						// Second pass: reservations with a conference type, appended after all the
						// reservation-type groups and titled with the conference type name.
						DataTable conftab = await fetchReservationData(pReservationByStruct, " AND SdReservations.ConferenceTypeID IS NOT NULL", "SdReservations.ConferenceTypeID");
						if (conftab.Rows != null && conftab.Rows.Count > 0)
						{
							Dictionary<int, List<DataRow>> rowsByConfType = new Dictionary<int, List<DataRow>>();
							int typeIndex = conftab.Columns.IndexOf("ConferenceTypeID");
							foreach (DataRow row in conftab.Rows)
							{
								int type = DBUtils.SQLObjectGetId(row[typeIndex]);
								if (!rowsByConfType.ContainsKey(type))
								{
									rowsByConfType[type] = new List<DataRow>();
								}
								rowsByConfType[type].Add(row);
							}
							foreach (SdlConferenceTypeModel conferenceType in SdlCache.ConferenceTypes)
							{
								if (conferenceType.IsActive)
								{
									if (rowsByConfType.TryGetValue(conferenceType.ConferenceTypeID, out List<DataRow> typeRows))
									{
										printReservationRows(typeRows, conferenceType.Name, pReservationByStruct, ref first);
									}
								}
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Lists reservations whose Voucher equals pVoucher as one group titled with the voucher. A
		/// null or empty voucher lists every reservation in one untitled group. This layout adds a
		/// Voucher column after Username.
		/// </summary>
		public async Task<ReportModel> ReservationByVoucherReport(DateTime pStartDate, DateTime pEndDate, string pVoucher, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.Voucher;
			header = "Reservation By Voucher";
			description.Add("Reservation By Voucher");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Voucher");

			// Null is turned into empty so the Length test below can run.
			if (pVoucher == null)
			{
				pVoucher = "";
			}
			string voucher = pVoucher;
			if (voucher.Length > 0)
			{
				// The voucher goes into the SQL as a string literal built by DBUtils.SQLString;
				// the order is by reservation ID.
				await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
				   " AND SdReservations.Voucher = " + DBUtils.SQLString(voucher, true),
				   "SdReservations.ReservationID", voucher);
			}
			else
			{
				// ReservationID > 0 is the only extra condition, so every reservation in range
				// that passes the common and status filters is listed.
				await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
				   " AND SdReservations.ReservationID > 0",
				   "SdReservations.ReservationID", "");
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Prints one group per venue that reservations in range were passed on from. Each group is
		/// limited to own-website reservations whose WebResNumber contains 'S-'. The active venue
		/// always gets a group, and an empty group prints nothing.
		/// </summary>
		public async Task<ReportModel> OwnWebsiteReport(DateTime pStartDate, DateTime pEndDate, ReservationByStruct pReservationByStruct)
		{
			// The end date is widened to one second before midnight so that the whole last day is
			// included. For example, an end day D becomes D at 23:59:59. printReservationListData
			// widens its own copy from pEndDate the same way.
			mStartDate = pStartDate;
			mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
			mReportName = WebReportName.OwnWebsite;
			header = "Reservation By Booking Engine";
			description.Add("Reservation By Booking Engine");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Booking Engine");
			// Must run after mStartDate and mEndDate are set, because it binds them as query
			// parameters.
			List<VenueNameID> venues = await getVenueNamesOnReservations(pReservationByStruct);
			foreach (var venue in venues)
			{
				// A reservation belongs to a venue through FromVenueID when that is set, and
				// through VenueID otherwise. whereString still limits VenueID to the active venue.
				string lExtraSQLString = " AND ((SdReservations.FromVenueID IS NOT NULL AND SdReservations.FromVenueID = " + venue.VenueID +
				 ") OR  (SdReservations.FromVenueID IS NULL AND SdReservations.VenueID = " + venue.VenueID +
				 ")) AND FromOwnWebsite = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +
				"AND WebResNumber IS NOT NULL AND WebResNumber LIKE '%S-%'";
				// Each venue is a separate query and a separate group with its own first-row flag,
				// so every group's first row reapplies the date and text formats.
				await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
					lExtraSQLString,
					"SdReservations.FromVenueID", venue.Name);
			}

			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by rate name; only active rates are matched.
		/// </summary>
		public async Task<ReportModel> ReservationByRateReport(DateTime pStartDate, DateTime pEndDate, int pSelectedRate, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.Rate;
			header = "Reservation By Rate";
			description.Add("Reservation By Rate");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Rate");

			if (SdlCache.RateNames != null)
			{
				if (pSelectedRate != -1)
				{
					// An inactive or unknown rate ID prints nothing.
					SdhRateNameModel lRateName = SdlCache.RateNames.Find(r => r.RateNameID == pSelectedRate && r.IsActive);
					if (lRateName != null)
					{
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
						   " AND SdReservations.RateNameID = " + pSelectedRate,
						   "SdReservations.RateNameID", lRateName.Description);
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					DataTable dr = await fetchReservationData(pReservationByStruct, "", "SdReservations.RateNameID");
					bool lFirst = true;
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> ratesByRoomRates = new Dictionary<int, List<DataRow>>();
						int roomRateIndex = dr.Columns.IndexOf("RateNameID");
						foreach (DataRow row in dr.Rows)
						{
							int roomRate = DBUtils.SQLObjectGetId(row[roomRateIndex]);
							if (!ratesByRoomRates.ContainsKey(roomRate))
							{
								ratesByRoomRates[roomRate] = new List<DataRow>();
							}
							ratesByRoomRates[roomRate].Add(row);
						}
						foreach (SdhRateNameModel rateName in SdlCache.RateNames)
						{
							if (rateName.IsActive)
							{
								if (ratesByRoomRates.TryGetValue(rateName.RateNameID, out List<DataRow> rateRows))
								{
									printReservationRows(rateRows, rateName.Description, pReservationByStruct, ref lFirst);
								}
							}
						}
					}
				}
				// Here the grand total sits inside the RateNames null check, so with no rate cache
				// the report has no grand total.
				if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
				{
					if (mReportName == WebReportName.RevenueListCustom)
					{
						printGrandTotalCustom();
					}
					else
					{
						printGrandTotal();
					}
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Groups by reservation reason. Unlike most lookups here, reasons are matched without an
		/// active check.
		/// </summary>
		public async Task<ReportModel> ReservationByReasonReport(DateTime pStartDate, DateTime pEndDate, int pResReason, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.ReservationReason;
			header = "Reservation By Reservation Reason";
			description.Add("Reservation By Reservation Reason");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation By Reservation Reason");

			if (SdlCache.ReservationReasons != null)
			{
				if (pResReason != -1)
				{
					// Any cached reason ID is accepted for a single pick.
					SdlReservationReasonModel lResReason = SdlCache.ReservationReasons.Find(r => r.ReservationReasonID == pResReason);
					if (lResReason != null)
					{
						await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
						   " AND SdReservations.ReservationReasonID = " + pResReason,
						   "SdReservations.ReservationReasonID", lResReason.Description);
					}
				}
				else
				{
					mStartDate = pStartDate;
					mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
					DataTable dr = await fetchReservationData(pReservationByStruct, "", "SdReservations.ReservationReasonID");
					bool lFirst = true;
					if (dr.Rows != null && dr.Rows.Count > 0)
					{
						Dictionary<int, List<DataRow>> rowsByReason = new Dictionary<int, List<DataRow>>();
						int reasonIndex = dr.Columns.IndexOf("ReservationReasonID");
						foreach (DataRow row in dr.Rows)
						{
							int reason = DBUtils.SQLObjectGetId(row[reasonIndex]);
							if (!rowsByReason.ContainsKey(reason))
							{
								rowsByReason[reason] = new List<DataRow>();
							}
							rowsByReason[reason].Add(row);
						}
						foreach (SdlReservationReasonModel reservationReason in SdlCache.ReservationReasons)
						{
							if (rowsByReason.TryGetValue(reservationReason.ReservationReasonID, out List<DataRow> reasonRows))
							{
								printReservationRows(reasonRows, reservationReason.Description, pReservationByStruct, ref lFirst);
							}
						}
					}
				}
			}
			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// One untitled group of every reservation in range, ordered by ReservationID. In this
		/// layout the phone columns are labelled as the booker's.
		/// </summary>
		public async Task<ReportModel> ReservationListReport(DateTime pStartDate, DateTime pEndDate, ReservationByStruct pReservationByStruct)
		{
			mReportName = WebReportName.ReservationList;
			header = "Reservation List";
			description.Add("Reservation List");
			description.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
			description.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
			description.Add("The figures displayed reflect the totals of ALL transactions recorded on reservations selected.");

			mExcelView = new ClosedXML("Reservation List");
			// ReservationID is already the first select column, so whereString does not append it
			// again.
			await printReservationListData(pStartDate, pEndDate, pReservationByStruct,
				"", "SdReservations.ReservationID", "");

			if (mReportName != WebReportName.RevenueListCMS && mReportName != WebReportName.RevenueListCMSCustom)
			{
				if (mReportName == WebReportName.RevenueListCustom)
				{
					printGrandTotalCustom();
				}
				else
				{
					printGrandTotal();
				}
			}
			return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		#endregion Reports


		#region Support Methods

		/// <summary>
		/// Finds the venues that reservations in the report range were passed on from and asks the
		/// database API for their names. Returns them as ID and name pairs, with the active venue
		/// added last if it is missing.
		/// </summary>
		private async Task<List<VenueNameID>> getVenueNamesOnReservations(ReservationByStruct pReservationByStruct)
		{
			List<VenueNameID> venues = new List<VenueNameID>();
			// Uses the same date-mode choice as whereString but selects only FromVenueID, without
			// DISTINCT, so an ID appears once per reservation.
			string sqlstr = "select FromVenueID from SdReservations WITH (NOLOCK)";
			if (pReservationByStruct.Arrival)
			{
				sqlstr = sqlstr + " WHERE SdReservations.DateArrival>=@DateArrival AND SdReservations.DateArrival<=@DateDepart";
			}
			else if (pReservationByStruct.ArrivalAndStayOver)
			{
				sqlstr = sqlstr + " WHERE SdReservations.DateDepart>@DateArrival AND SdReservations.DateArrival<=@DateDepart";
			}
			else if (pReservationByStruct.Departure)
			{
				sqlstr = sqlstr + " WHERE SdReservations.DateDepart>=@DateArrival AND SdReservations.DateDepart<=@DateDepart";
			}
			else if (pReservationByStruct.Capture)
			{
				sqlstr = sqlstr + " WHERE SdReservations.DateCreated>=@DateArrival AND SdReservations.DateCreated<=@DateDepart";
			}
			else
			{
				sqlstr = sqlstr + " WHERE 1=1";
			}
			// Compared with whereString, this also drops conference-room and Blocked reservations
			// and requires FromVenueID to be set; the status flags are applied the same way.
			sqlstr = sqlstr + " AND SdReservations.IsActive=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +
				   " AND SdReservations.IsConfRoom=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
				   " AND SdReservations.NoShow=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
				   " AND SdReservations.TempStorage=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
				   " AND SdReservations.ReservationStatusID <>" + (int)(eResStatus.Blocked) +
				   " AND SdReservations.VenueID=" + SdlCache.ActiveVenue.VenueID +
				   " AND SdReservations.FromVenueID IS NOT NULL" + getStatusWhereString(pReservationByStruct);

			// Same parameter names and values as fetchReservationData, taken from the widened
			// range fields.
			List<DBParam> lDBParams = new List<DBParam>();
			lDBParams.Add(new DBParam()
			{
				Name = "@DateArrival",
				DBType = DbType.DateTime,
				Value = mStartDate
			});
			lDBParams.Add(new DBParam()
			{
				Name = "@DateDepart",
				DBType = DbType.DateTime,
				Value = mEndDate
			});

			DataTable lDataTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(sqlstr, lDBParams));
			int[] lVenueIDs = new int[lDataTable.Rows.Count];

			if (lDataTable != null && lDataTable.Rows != null && lDataTable.Rows.Count > 0)
			{
				// Column 0 is FromVenueID, the only column selected.
				for (int i = 0; i < lDataTable.Rows.Count; i++)
				{
					lVenueIDs[i] = DBUtils.SQLObjectGetId(lDataTable.Rows[i][0]);
				}
				// The names come from a separate API call, one 'id,name' string per entry.
				Wrapper.CommunicationWrapper lWrapper = new Wrapper.CommunicationWrapper(APIs.DatabaseAPI);
				string[] lNames = await lWrapper.PostAsync<string[]>("/SdlVenue/GetVenueNamesFromSHD", lVenueIDs);
				if (lNames != null && lNames.Length > 0)
				{
					for (int ind = 0; ind < lNames.Length; ind++)
					{
						// Split on every comma: the ID is the part before the first comma, and the
						// name only the part before the second. '12,Lodge, East' yields ID 12 and
						// name 'Lodge'. Entries with no comma are skipped.
						string[] lParts = lNames[ind].Split(',');
						if (lParts != null && lParts.Length > 1)
						{
							VenueNameID lVenueNameID = new VenueNameID();
							lVenueNameID.Name = lParts[1];
							// An entry whose ID part is not a number is skipped.
							if (Int32.TryParse(lParts[0], out var venueID))
							{
								lVenueNameID.VenueID = venueID;
								venues.Add(lVenueNameID);
							}
						}
					}
				}
			}
			// The active venue is appended when no returned entry has its ID, so it always gets a
			// group.
			bool lHasVenue = false;
			for (int ind = 0; ind < venues.Count; ind++)
			{
				if (venues[ind].VenueID == SdlCache.ActiveVenue.VenueID)
				{
					lHasVenue = true;
				}
			}
			if (!lHasVenue)
			{
				VenueNameID lVenueNameID = new VenueNameID();
				lVenueNameID.Name = SdlCache.ActiveVenue.Name;
				lVenueNameID.VenueID = SdlCache.ActiveVenue.VenueID;
				venues.Add(lVenueNameID);
			}
			return venues;
		}

		/// <summary>
		/// Writes one bold grand total row in the shorter custom layout: label, adults, a blank
		/// cell, then package through revenue. Net revenue is derived as revenue minus tax; for
		/// example, 1150 revenue with 150 tax shows 1000.
		/// </summary>
		private void printGrandTotalCustom()
		{
			mRow++;
			int lTotalIndex = getTotalIndex();
			mExcelView.setRowFontBold(mRow);
			if (mReportName == WebReportName.Voucher)
			{
				// The Voucher layout shifts the label two columns to the right.
				++lTotalIndex;
				++lTotalIndex;
			}
			mExcelView.setCellValue(mRow, lTotalIndex++, "Grand Total");
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalAdults.ToString("0"));
			mExcelView.setCellValue(mRow, lTotalIndex++, "");
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalPackage);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalAccom);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalPackageExtras);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalConf);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalNonTaxCharges);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalCharges);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalExpenses);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalRefund);
			// The three values from here are revenue net of tax, tax, and gross revenue.
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalRevenue - mTotalTax);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalTax);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalRevenue);
			mRow++;
		}

		/// <summary>
		/// Writes nothing when every money total is zero, so a report with no charges or
		/// payments has no grand total line. Guest counts and nights are not part of this check.
		/// </summary>
		private void printGrandTotal()
		{
			if (mTotalAccom == 0 && mTotalConf == 0 && mTotalCharges == 0 && mTotalPayments == 0 && mTotalExpenses == 0
				&& mTotalLevies == 0 && mTotalCommissions == 0 && mTotalPackageExtras == 0 && mTotalRefund == 0)
			{
				return;
			}
			// Leaves one empty row between the last group total and the grand total.
			mRow++;
			// Same start column as the group totals, so the grand totals line up under them. For
			// most reports it is 16: the label falls in the Guest Email column and adults fall
			// under Adult at 17.
			int lTotalIndex = getTotalIndex();
			mExcelView.setRowFontBold(mRow);
			// Voucher's base of 14 plus these two steps gives 16, where its Adult column follows.
			if (mReportName == WebReportName.Voucher)
			{
				++lTotalIndex;
				++lTotalIndex;
			}
			mExcelView.setCellValue(mRow, lTotalIndex++, "Grand Total");
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalAdults.ToString("0"));
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalChildren.ToString("0"));
			mExcelView.setCellValue(mRow, lTotalIndex++, "");
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalPackage);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalAccom);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalPackageExtras);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalConf);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalCharges);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalLevies);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalPayments);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalExpenses);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalRefund);
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalCommissions);
			// Total sums every money column except Package, matching the per-row Total. Each
			// package transaction whose product has a type is already counted in Accom, Conf or
			// Package Extras.
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalAccom + mTotalConf + mTotalCharges + mTotalPayments
				+ mTotalExpenses + mTotalLevies + mTotalCommissions + mTotalPackageExtras + mTotalRefund);
			// Nett Revenue is the same sum without payments and refunds.
			mExcelView.setCellValue(mRow, lTotalIndex++, mTotalAccom + mTotalConf + mTotalCommissions + mTotalLevies +
				 mTotalExpenses + mTotalCharges + mTotalPackageExtras);
			#region RoomNightsBedNights
			// Revenue-list layouts have no Bed Nights or Room Nights columns, so nothing is
			// written there for them.
			if (mReportName != WebReportName.RevenueList && mReportName != WebReportName.RevenueListCMS)
			{
				mExcelView.setCellValue(mRow, lTotalIndex++, mTotalBeds);
				mExcelView.setCellValue(mRow, lTotalIndex++, mTotalRooms);
			}
			#endregion
			mRow++;

			lTotalIndex = getTotalIndex();
			mExcelView.setRowFontBold(mRow);
			if (mReportName == WebReportName.Voucher)
			{
				++lTotalIndex;
				++lTotalIndex;
			}
			// Second row: the label, then one value five columns further right. From 16 the label
			// is at 16, the index moves to 17, +2 gives 19, then 20, and the pre-increment writes
			// at 21, the Accom column.
			mExcelView.setCellValue(mRow, lTotalIndex++, "Grand Total Charges");
			lTotalIndex += 2;
			++lTotalIndex;
			// Charges only: accommodation, conference, other charges and package extras. mRow is
			// not advanced after this last row.
			mExcelView.setCellValue(mRow, ++lTotalIndex, (mTotalAccom + mTotalConf + mTotalCharges + mTotalPackageExtras));
		}

		/// <summary>
		/// Appends one select expression per optional field. printReportHeader's optional headers
		/// and the tail of printReservationRows read them back by position, in the same order, so
		/// adding or moving a field means changing all three together. Car registration adds two
		/// expressions; every other flag adds one.
		/// </summary>
		private string getExtraFiledsSQLStr(ReservationByStruct pReservationByStruct)
		{
			string lSQLstr = "";

			if (pReservationByStruct.Nationality)
			{
				lSQLstr = lSQLstr + " , ext_nat.Name";
			}
			if (pReservationByStruct.BusSource)
			{
				lSQLstr = lSQLstr + " , ext_referral.Name";
			}
			if (pReservationByStruct.Province)
			{
				lSQLstr = lSQLstr + " , gc.AddressPostalProv";
			}
			if (pReservationByStruct.CarReg)
			{
				// Both registrations are selected; printReservationRows joins them into one cell.
				lSQLstr = lSQLstr + " , gc.CarRegistration1";
				lSQLstr = lSQLstr + " , gc.CarRegistration2";
			}
			if (pReservationByStruct.BookedBy)
			{
				lSQLstr = lSQLstr + " , acct_bookedby.Name";
			}
			if (pReservationByStruct.PayResp)
			{
				lSQLstr = lSQLstr + " , acct_payresp.Name";
			}
			if (pReservationByStruct.ResText1)
			{
				lSQLstr = lSQLstr + " , ext_mktcat.Name";
			}
			if (pReservationByStruct.ResText2)
			{
				lSQLstr = lSQLstr + " ,SdReservations.UserField1";
			}
			if (pReservationByStruct.ResType)
			{
				lSQLstr = lSQLstr + " , ext_restype.Description";
			}
			if (pReservationByStruct.ResStatus)
			{
				lSQLstr = lSQLstr + " , ext_resstatus.Description";
			}
			if (pReservationByStruct.Remarks)
			{
				lSQLstr = lSQLstr + " , SdReservations.Remarks";
			}
			if (pReservationByStruct.Discount)
			{
				lSQLstr = lSQLstr + " , ext_discount.DiscountAmt";
			}
			if (pReservationByStruct.Eta)
			{
				// For 24-hour reservations the column holds ETA (ETD below); otherwise it holds
				// StartTime (EndTime below).
				lSQLstr = lSQLstr + " , CASE WHEN Is24Hours=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " THEN ETA ELSE StartTime END";
			}
			if (pReservationByStruct.Etd)
			{
				lSQLstr = lSQLstr + " , CASE WHEN Is24Hours=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " THEN ETD ELSE EndTime END";
			}
			if (pReservationByStruct.Town)
			{
				lSQLstr = lSQLstr + " , gc.AddressPostalCity";
			}
			if (pReservationByStruct.WebReference)
			{
				lSQLstr = lSQLstr + " ,SdReservations.WebResNumber";
			}
			// ISNULL turns a missing country or province into an empty string, so the cell shows
			// blank.
			if (pReservationByStruct.ResidentialCountry)
			{
				lSQLstr = lSQLstr + " , ISNULL(ext_homecountry.Name, '')";
			}
			if (pReservationByStruct.ResidentialProvince)
			{
				lSQLstr = lSQLstr + " ,ISNULL(gc.AddressHomeProv, '')";
			}
			if (pReservationByStruct.PostalCountry)
			{
				lSQLstr = lSQLstr + " , ISNULL(ext_postalcountry.Name, '')";
			}
			if (pReservationByStruct.ReservationReason)
			{
				lSQLstr = lSQLstr + " ,ISNULL(RR.Description, '')";
			}
			if (pReservationByStruct.NoVisits)
			{
				lSQLstr = lSQLstr + " , ext_visits.VisitCount";
			}
			if (pReservationByStruct.Voucher)
			{
				lSQLstr = lSQLstr + " ,ISNULL(SdReservations.Voucher, '')";
			}
			if (pReservationByStruct.NoCars)
			{
				// Counts the non-blank car registrations, from 0 to 2, where blank means null or
				// only spaces. For example, only CarRegistration2 filled gives 1.
				lSQLstr = lSQLstr + " ,CASE WHEN (gc.CarRegistration1 IS NULL OR TRIM(gc.CarRegistration1) = '') AND (gc.CarRegistration2 IS NULL OR TRIM(gc.CarRegistration2) = '') THEN 0 ELSE CASE WHEN (gc.CarRegistration1 IS NOT NULL AND NOT TRIM(gc.CarRegistration1) = '') AND (gc.CarRegistration2 IS NULL OR TRIM(gc.CarRegistration2) = '') THEN 1 ELSE CASE WHEN (gc.CarRegistration1 IS NULL OR TRIM(gc.CarRegistration1) = '') AND (gc.CarRegistration2 IS NOT NULL AND NOT TRIM(gc.CarRegistration2) = '') THEN 1 ELSE CASE WHEN (gc.CarRegistration1 IS NOT NULL AND NOT TRIM(gc.CarRegistration1) = '') AND (gc.CarRegistration2 IS NOT NULL AND NOT TRIM(gc.CarRegistration2) = '') THEN 2 ELSE 0 END END END END AS [No. of cars]";
			}

			return lSQLstr;
		}

		/// <summary>
		/// Column for the 'Total' and 'Grand Total' labels: one column before Adult in the layout
		/// printReportHeader builds. In most layouts Guest Email is column 16 and Adult is 17.
		/// </summary>
		private int getTotalIndex()
		{
			if (mReportName == WebReportName.OwnWebsite || mReportName == WebReportName.Room || mReportName == WebReportName.BusinessSource ||
				mReportName == WebReportName.Employee || mReportName == WebReportName.Nationality ||
				mReportName == WebReportName.PayResponsibility || mReportName == WebReportName.ProvinceState ||
				mReportName == WebReportName.Rate || mReportName == WebReportName.ReservationReason || mReportName == WebReportName.RoomType ||
				mReportName == WebReportName.ReservationType || mReportName == WebReportName.UserDefined || mReportName == WebReportName.ReservationList ||
				mReportName == WebReportName.RevenueList || mReportName == WebReportName.ReservationStatuses)
			{
				return 16;
			}
			// Booked By splits the guest name into first and last name columns, which pushes Adult
			// to 18.
			if (mReportName == WebReportName.BookedBy)
			{
				// The Booked By Contact column, when shown, adds one column before Adult.
				return mBookedByContact ? 18 : 17;
			}
			if (mReportName == WebReportName.RevenueListCMS)
			{
				return 15;
			}
			if (mReportName == WebReportName.RevenueListCMSCustom)
			{
				return 7;
			}
			if (mReportName == WebReportName.RevenueListCustom)
			{
				return 8;
			}
			// Fallback, also used by the Voucher report, whose total writers add two more.
			return 14;
		}

		/// <summary>
		/// Adds a join or OUTER APPLY for each optional field whose alias getExtraFiledsSQLStr
		/// selects. It is appended after whereString's own joins, so it can refer to gc and
		/// SdReservations.
		/// </summary>
		private string addJoinsForExtraFieldsSQLStr(ReservationByStruct pReservationByStruct)
		{
			string tsql = "";

			if (pReservationByStruct.ReservationReason)
			{
				// RR supplies the reservation reason description selected as
				// ISNULL(RR.Description, '').
				tsql = tsql + " LEFT JOIN SdlReservationReasons RR WITH (NOLOCK) ON RR.ReservationReasonID = SdReservations.ReservationReasonID";
			}
			if (pReservationByStruct.Nationality)
			{
				// Country and market category tables come from shared tables named by
				// SdlCache.GetSharedTableName.
				tsql = tsql + " LEFT JOIN " + SdlCache.GetSharedTableName("SlCountries") + " ext_nat WITH (NOLOCK) ON ext_nat.CountryID = gc.CountryID";
			}
			if (pReservationByStruct.BusSource)
			{
				tsql = tsql + " LEFT JOIN SdlReferals ext_referral WITH (NOLOCK) ON ext_referral.ReferalID = SdReservations.ReferalID";
			}
			if (pReservationByStruct.ResText1)
			{
				tsql = tsql + " LEFT JOIN " + SdlCache.GetSharedTableName("SdlMarketCategories") + " ext_mktcat WITH (NOLOCK) ON ext_mktcat.MarketCategoryID = SdReservations.MarketCategoryID";
			}
			if (pReservationByStruct.ResType)
			{
				tsql = tsql + " LEFT JOIN SdlReservationTypes ext_restype WITH (NOLOCK) ON ext_restype.ReservationTypeID = SdReservations.ReservationTypeID";
			}
			if (pReservationByStruct.ResStatus)
			{
				tsql = tsql + " LEFT JOIN SdlReservationStatuses ext_resstatus WITH (NOLOCK) ON ext_resstatus.ReservationStatusID = SdReservations.ReservationStatusID";
			}
			if (pReservationByStruct.ResidentialCountry)
			{
				tsql = tsql + " LEFT JOIN " + SdlCache.GetSharedTableName("SlCountries") + " ext_homecountry WITH (NOLOCK) ON ext_homecountry.CountryID = gc.AddressHomeCntryID";
			}
			if (pReservationByStruct.PostalCountry)
			{
				tsql = tsql + " LEFT JOIN " + SdlCache.GetSharedTableName("SlCountries") + " ext_postalcountry WITH (NOLOCK) ON ext_postalcountry.CountryID = gc.AddressPostalCntryID";
			}
			if (pReservationByStruct.Discount)
			{
				// Per reservation: the sum of non-cancelled discount-type transactions. It is null
				// when there are none.
				tsql = tsql + " OUTER APPLY (SELECT SUM(t2.Amount) AS DiscountAmt FROM SdTransactions t2 WITH (NOLOCK) WHERE t2.ExpenseTypeID = " +
						 (int)eExpenseType.Discount + " AND t2.ReservationID = SdReservations.ReservationID AND t2.Cancel_TransactionID IS NULL) ext_discount";
			}
			if (pReservationByStruct.NoVisits)
			{
				// Visit count: all of the guest's reservation links, minus those whose reservation
				// is inactive or a no-show. The LEFT JOIN matches only those excluded ones, and
				// rv.ReservationID IS NULL keeps the rest.
				tsql = tsql + " OUTER APPLY (SELECT COUNT(*) AS VisitCount FROM SxReservationContacts src2 WITH (NOLOCK) LEFT JOIN SdReservations rv WITH (NOLOCK) ON rv.ReservationID = src2.ReservationID AND (rv.IsActive = " +
						 DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " OR rv.NoShow = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +
						 ") WHERE src2.ContactID = gc.ContactID AND rv.ReservationID IS NULL) ext_visits";
			}
			return tsql;
		}

		/// <summary>
		/// Builds the whole SELECT, FROM, joins and base WHERE for one venue; callers append the
		/// status and filter conditions and the ORDER BY. The select order is what
		/// printReservationRows reads: ID, product name, product description, product type, group
		/// name, the three account names, three dates, the optional contact, the guest name or
		/// names, two phones, two emails, adults, children, the conference flag, rate, ten money
		/// sums, username, voucher, extras, then the ordering column.
		/// </summary>
		private string whereString(int pVenueID, string pOrderBy, ReservationByStruct pReservationByStruct)
		{
			string lsql = "SELECT DISTINCT(SdReservations.ReservationID),p_prod.Name," +
				"p_prod.Description,pt_prod.Name,SdReservations.GroupName,acct_bookedby.Name,acct_payresp.Name,acct_touroperator.Name,SdReservations.DateCreated,SdReservations.DateArrival," +
				"SdReservations.DateDepart";

			// Only Booked By reports with the contact option select the account contact's name. It
			// follows DateDepart, which is where printReservationRows reads it.
			if (mReportName == WebReportName.BookedBy && pReservationByStruct.BookedByContact)
			{
				lsql += ", ISNULL(gc_acct.FirstName, '') + ' ' + ISNULL(gc_acct.LastName, '')";
			}
			// Booked By gets first and last names as two columns; other reports get one joined
			// name. A missing last name becomes '' and leaves a trailing space, which the reader
			// trims.
			if (mReportName == WebReportName.BookedBy)
			{
				lsql += ", gc.FirstName, gc.LastName";
			}
			else
			{
				lsql += ", ISNULL(gc.FirstName, '') + ' ' + ISNULL(gc.LastName, '')";
			}

			// Phones and the first email come from the guest when there is no booked-by account,
			// otherwise from the account contact; the last email is always the guest's. Rate ID 1
			// is shown as 'Custom Rate - ' plus the package name, or as plain 'Custom Rate' when
			// the name is null, because adding null to a string gives null.
			lsql += ", CASE WHEN SdReservations.Other_AccountID IS NULL THEN gc.TelNumberWork ELSE gc_acct.TelNumberWork END, " +
				"CASE WHEN SdReservations.Other_AccountID IS NULL THEN gc.TelNumberCell ELSE gc_acct.TelNumberCell END," +
				" CASE WHEN SdReservations.Other_AccountID IS NULL THEN gc.EmailAddress ELSE gc_acct.EmailAddress END, gc.EmailAddress" +
				",SdReservations.Adults,(SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3)" +
				",SdReservations.IsConference,ISNULL(CASE WHEN SdReservations.RateNameID = 1 THEN ISNULL('Custom Rate - ' + sdcr.PackageName, 'Custom Rate') " + 
				"ELSE rn.Name END, '')";

			// txn
			lsql += ", txn.PackageAmount";
			lsql += ", txn.Accom";
			lsql += ", txn.Conf";
			lsql += ", txn.OtherCharges";
			// Payments also include ext_debtor's invoice allocations; both parts default to 0.
			lsql += ", ISNULL(txn.Payments, 0) + ISNULL(ext_debtor.DebtorAlloc, 0)";
			lsql += ", txn.Expenses";
			lsql += ", txn.Refunds";
			lsql += ", txn.Levies";
			lsql += ", txn.Commissions";
			lsql += ", txn.PackageExtras";

			lsql = lsql + ",su.Username";

			// Voucher is always selected so the extras start at the same position in every report;
			// the reader skips this column unless it is the Voucher report.
			lsql = lsql + ",(SELECT SdReservations.Voucher)";

			// Extras come after the fixed columns and before the ordering column.
			lsql += getExtraFiledsSQLStr(pReservationByStruct);

			// SELECT DISTINCT requires ORDER BY columns to be in the select list, so the ordering
			// column is appended last. ReservationID is already the first column.
			if (pOrderBy != "" && pOrderBy != "SdReservations.ReservationID")
			{
				lsql = lsql + ", " + pOrderBy;
			}

			// gc is the guest contact and gc_acct the account contact, both from the shared
			// contacts table.
			lsql += " FROM SdReservations WITH (NOLOCK)";
			string c = SdlCache.GetSharedTableName("SdContacts");
			// txn sums one reservation's non-cancelled transactions at this venue. A transaction
			// belongs to its Conf_ReservationID when that is set, otherwise to its ReservationID.
			// Package counts product rows on a package rate, and Accom and Conf go by product
			// type. Other Charges and Package Extras split the remaining product rows by whether
			// they carry a package rate. Expenses exclude commission, Levies are rows with a levy,
			// and Commissions are the commission expense rows.
			lsql = lsql + " LEFT JOIN " + c + " gc WITH (NOLOCK) ON gc.ContactID = SdReservations.ContactID" +
			" LEFT JOIN " + c + " gc_acct WITH (NOLOCK) ON gc_acct.ContactID = SdReservations.Account_ContactID" +
				" OUTER APPLY (SELECT SUM(CASE WHEN t.Package_RateNameID IS NOT NULL AND t.ProductID IS NOT NULL THEN t.Amount ELSE 0 END) AS PackageAmount" +
				", SUM(CASE WHEN pt.ProductTypeType = " + (int)eProductType.Accommodation + " THEN t.Amount ELSE 0 END)" +
				" AS Accom, SUM(CASE WHEN pt.ProductTypeType = " + (int)eProductType.Conference + " THEN t.Amount ELSE 0 END)" +
				" AS Conf, SUM(CASE WHEN t.Package_RateNameID IS NULL AND t.ProductID IS NOT NULL AND pt.ProductTypeType <> " +
				(int)eProductType.Accommodation + " AND pt.ProductTypeType <> " + (int)eProductType.Conference + " THEN t.Amount ELSE 0 END)" +
				" AS OtherCharges, SUM(CASE WHEN t.Package_RateNameID IS NOT NULL AND t.ProductID IS NOT NULL AND pt.ProductTypeType <> " +
				(int)eProductType.Accommodation + " AND pt.ProductTypeType <> " + (int)eProductType.Conference +
				" THEN t.Amount ELSE 0 END) AS PackageExtras, ISNULL(SUM(CASE WHEN t.PaymentTypeID IS NOT NULL AND t.PaymentTypeID <> " +
				(int)ePaymentType.CashDeposit + " AND t.PaymentTypeID <> " + (int)ePaymentType.BankDeposit + " AND t.PaymentTypeID <> " +
				(int)ePaymentType.CashReport + " AND t.PaymentTypeID <> " + (int)ePaymentType.BankTransfer +
				" AND (spt.ShowRefund = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " OR " +
				"(t.PaymentTypeID = 31" + " AND t.ReservationID IS NOT NULL AND t.Amount < 0)) THEN t.Amount ELSE 0 END), 0) AS Payments" +
				", SUM(CASE WHEN t.ExpenseTypeID IS NOT NULL AND t.ExpenseTypeID <> " + (int)eExpenseType.Commission + " THEN t.Amount ELSE 0 END) AS Expenses" +
				", SUM(CASE WHEN t.PaymentTypeID IS NOT NULL AND ((t.PaymentTypeID <> 31)" +
				" OR t.ReservationID IS NULL OR t.Amount >= 0) AND (t.PaymentTypeID = " + (int)ePaymentType.CashDeposit +
				" OR t.PaymentTypeID = " + (int)ePaymentType.BankDeposit + " OR t.PaymentTypeID = " + (int)ePaymentType.CashReport +
				" OR t.PaymentTypeID = " + (int)ePaymentType.BankTransfer + " OR spt.ShowRefund = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + ")" +
				" THEN t.Amount ELSE 0 END) AS Refunds, SUM(CASE WHEN t.LevyID IS NOT NULL THEN t.Amount ELSE 0 END) AS Levies" +
				", SUM(CASE WHEN t.ExpenseTypeID = " + (int)eExpenseType.Commission + " THEN t.Amount ELSE 0 END) AS Commissions FROM SdTransactions t WITH (NOLOCK)" +
				" LEFT JOIN SdlProducts p WITH (NOLOCK) ON t.ProductID = p.ProductID LEFT JOIN SdlProductTypes pt WITH (NOLOCK) ON p.ProductTypeID = pt.ProductTypeID" +
				" LEFT JOIN SdlPaymentTypes spt WITH (NOLOCK) ON t.PaymentTypeID = spt.PaymentTypeID " +
				"WHERE t.VenueID = " + pVenueID + " AND t.Cancel_TransactionID IS NULL " +
				"AND ((t.Conf_ReservationID IS NULL AND t.ReservationID = SdReservations.ReservationID) " +
				"OR (t.Conf_ReservationID IS NOT NULL AND t.Conf_ReservationID = SdReservations.ReservationID))) txn";

			// Payments skip the cash deposit, bank deposit, cash report and bank transfer types
			// and any type flagged ShowRefund, except negative type-31 rows that belong to a
			// reservation, which stay in Payments. Refunds take rows of those four types or
			// flagged types, leaving out those same negative type-31 rows. ext_debtor sums
			// allocated, non-cancelled payment lines on non-cancelled account invoices of this
			// reservation whose transaction has no ReservationID.
			string tablename = SdlCache.GetSharedTableName("SdAccounts");
			lsql = lsql + " LEFT JOIN " + tablename + " acct_bookedby WITH (NOLOCK) ON acct_bookedby.AccountID = SdReservations.Other_AccountID" +
				" LEFT JOIN " + tablename + " acct_payresp WITH (NOLOCK) ON acct_payresp.AccountID = SdReservations.Agent_AccountID" +
				" LEFT JOIN " + tablename + " acct_touroperator WITH (NOLOCK) ON acct_touroperator.AccountID = SdReservations.IntTourOperatorID" +
				" LEFT JOIN SdlProducts p_prod WITH (NOLOCK) ON p_prod.ProductID = SdReservations.ProductID" +
				" LEFT JOIN SdlProductTypes pt_prod WITH (NOLOCK) ON pt_prod.ProductTypeID = p_prod.ProductTypeID" +
				" LEFT JOIN SdlRateNames rn WITH (NOLOCK) ON rn.RateNameID = SdReservations.RateNameID" +
				" LEFT JOIN SdCustomRates sdcr WITH (NOLOCK) ON sdcr.CustomRateID = SdReservations.CustomRateID" +
				" LEFT JOIN SdUsers su WITH (NOLOCK) ON su.UserID = SdReservations.UserID" +
				" OUTER APPLY (SELECT ISNULL(SUM(sit.Amount), 0) AS DebtorAlloc FROM SxInvoiceTransaction sit WITH (NOLOCK)" + 
				" INNER JOIN SdInvoices si WITH (NOLOCK) ON sit.InvoiceID = si.InvoiceID INNER JOIN SdTransactions sdt WITH (NOLOCK) ON sit.TransactionID = sdt.TransactionID" +
				" WHERE si.AccountID IS NOT NULL AND si.ReservationID = SdReservations.ReservationID AND si.IsCancelled = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
				" AND sit.IsCancelled = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " AND sit.IsPayment = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +
				" AND sdt.Cancel_TransactionID IS NULL AND (sdt.PaymentTypeID IS NOT NULL OR sdt.ExpenseTypeID IS NOT NULL) AND sit.IsAllocated = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + 
				" AND sdt.ReservationID IS NULL) ext_debtor";

			// The extra joins come after gc is joined, since several of them refer to it.
			lsql = lsql + addJoinsForExtraFieldsSQLStr(pReservationByStruct);

			// Date mode: the first flag that is set wins. Arrival and Departure test one date in
			// range, and Capture tests the creation date. ArrivalAndStayOver keeps any stay
			// overlapping the range, meaning it departs after the start and arrives by the end.
			// With no flag set there is no date limit. For a range from the 1st to the 10th, a
			// stay from the 28th to the 2nd is kept only by ArrivalAndStayOver.
			if (pReservationByStruct.Arrival)
			{
				lsql = lsql + " WHERE SdReservations.DateArrival>=@DateArrival AND SdReservations.DateArrival<=@DateDepart";
			}
			else if (pReservationByStruct.ArrivalAndStayOver)
			{
				lsql = lsql + " WHERE SdReservations.DateDepart>@DateArrival AND SdReservations.DateArrival<=@DateDepart";
			}
			else if (pReservationByStruct.Departure)
			{
				lsql = lsql + " WHERE SdReservations.DateDepart>=@DateArrival AND SdReservations.DateDepart<=@DateDepart";
			}
			else if (pReservationByStruct.Capture)
			{
				lsql = lsql + " WHERE SdReservations.DateCreated>=@DateArrival AND SdReservations.DateCreated<=@DateDepart";
			}
			else
			{
				lsql = lsql + " WHERE 1=1";
			}
			// Inactive, no-show and temporary reservations are always left out.
			lsql = lsql + " AND SdReservations.IsActive=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +
				   " AND SdReservations.NoShow=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
				   " AND SdReservations.TempStorage=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false);

			// Only the given venue's reservations. The txn apply above also limits transactions to
			// that venue.
			lsql = lsql + " AND SdReservations.VenueID=" + pVenueID;

			return lsql;
		}

		/// <summary>
		/// Adds one AND clause for each status the struct leaves unchecked, and returns an empty
		/// string when all are checked. Each status clause lets tentative reservations through, so
		/// only the Tentative flag removes them. For example, with Confirmed off and Tentative on,
		/// a tentative reservation in Booked status stays while a non-tentative one is dropped.
		/// </summary>
		private string getStatusWhereString(ReservationByStruct pReservationByStruct)
		{
			string retVal = "";
			// ORed into each status clause so that tentative reservations escape it.
			string lProvTentative = " OR SdReservations.IsTentative = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + "";
			if (!pReservationByStruct.Provisional)
			{
				retVal = retVal + " AND (SdReservations.ReservationStatusID <> " + (int)(eResStatus.ProvisionalStage1) + lProvTentative + ")";
			}
			if (!pReservationByStruct.Tentative)
			{
				// With Tentative off, every tentative reservation is dropped, whatever its status.
				retVal = retVal + " AND (SdReservations.IsTentative = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ")";
			}
			if (!pReservationByStruct.Confirmed)
			{
				retVal = retVal + " AND (SdReservations.ReservationStatusID <> " + (int)(eResStatus.Booked) + lProvTentative + ")";
			}
			if (!pReservationByStruct.InHouse)
			{
				retVal = retVal + " AND (SdReservations.ReservationStatusID <> " + (int)(eResStatus.CheckedIn) + lProvTentative + ")";
			}
			if (!pReservationByStruct.ActiveOut)
			{
				retVal = retVal + " AND (SdReservations.ReservationStatusID <> " + (int)(eResStatus.ActiveCheckedOut) + lProvTentative + ")";
			}
			if (!pReservationByStruct.CheckedOut)
			{
				retVal = retVal + " AND (SdReservations.ReservationStatusID <> " + (int)(eResStatus.CheckedOut) + lProvTentative + ")";
			}
			if (!pReservationByStruct.Blocked)
			{
				retVal = retVal + " AND (SdReservations.ReservationStatusID <> " + (int)(eResStatus.Blocked) + lProvTentative + ")";
			}
			return retVal;
		}

		/// <summary>
		/// Writes an optional bold group title row merged over columns 1 to 3, then the column
		/// header row. Column formats and widths are applied only on the report's first call. The
		/// labels and optional columns follow mReportName, pDataType and the struct flags, and must
		/// match, column for column, what printReservationRows writes.
		/// </summary>
		private void printReportHeader(string pGroupName, dataType pDataType, ReservationByStruct pReservationByStruct)
		{
			// A blank or whitespace-only group name writes no title row.
			if (pGroupName.Trim() != "")
			{
				mExcelView.setRowFontBold(mRow);
				mExcelView.mergeAndAlign(mRow, 1, mRow, 3, XLDrawingHorizontalAlignment.Left,
					XLDrawingVerticalAlignment.Center);
				mExcelView.setCellValue(mRow++, 1, pGroupName.Trim());
			}
			// The header row starts at column 1 and becomes part of the sheet's column-headers
			// range.
			mCol = 1;
			mExcelView.addRowToColumnHeadersRange(mRow);
			mExcelView.setRowFontBold(mRow);
			mExcelView.setRowWrapText(mRow);
			mExcelView.setRowHeight(mRow, 24);
			// Each column's format, size, alignment and width are set only while
			// mHeaderColumnsFormatted is false, that is, during the first header of the report.
			if(!mHeaderColumnsFormatted)
			{			
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 10);
			}
			// For data types other than Reservations most labels are blank.
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Room Code" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Room Description" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 11);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Room Type " : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 13);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Conf / Group Name" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 17);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Booked By" : ""));

			// Extra column only in Booked By reports with the contact option, matching the cell
			// printReservationRows writes right after Booked By.
			if (pDataType == dataType.Reservations && mReportName == WebReportName.BookedBy && pReservationByStruct.BookedByContact)
			{
				if (!mHeaderColumnsFormatted)
				{
					mExcelView.setColFormat(mCol, "@");
					mExcelView.setColFontSize(mCol, 8);
					mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
					mExcelView.setColWidth(mCol, 14);
				}
				mExcelView.setCellValue(mRow, mCol++, "Booked By Contact");
			}

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 17);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Payment Resp." : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 17);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Int. Tour Operator" : ""));
			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "0");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 10);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Folio" : ""));

			// Revenue-list layouts add Status and drop Date Created. None of the report methods
			// here set those names, so their sheets show Date Created.
			if (mReportName == WebReportName.RevenueList)
			{
				if (!mHeaderColumnsFormatted)
				{
					mExcelView.setColFormat(mCol, "@");
					mExcelView.setColFontSize(mCol, 8);
					mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
					mExcelView.setColWidth(mCol, 15);
				}
				mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Status" : ""));
			}
			if (mReportName != WebReportName.RevenueList && mReportName != WebReportName.RevenueListCMS)
			{
				if (!mHeaderColumnsFormatted)
				{
					mExcelView.setColFormat(mCol, "dd/MM/yyyy");
					mExcelView.setColFontSize(mCol, 8);
					mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
					mExcelView.setColWidth(mCol, 11);
				}
				mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Date Created" : ""));
			}
			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "dd/MM/yyyy");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 10);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Arrival" : ""));
			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "dd/MM/yyyy");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Departure" : ""));

			// Booked By shows the guest's first and last names in two columns; the other reports
			// show one Guest column.
			if (pDataType == dataType.Reservations)
			{
				if (mReportName == WebReportName.BookedBy)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 14);
					}
					mExcelView.setCellValue(mRow, mCol++, "Guest First Name");
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 14);
					}
					mExcelView.setCellValue(mRow, mCol++, "Guest Last Name");
				}
				else
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 14);
					}
					mExcelView.setCellValue(mRow, mCol++, "Guest");
				}
			}
			else if (pDataType == dataType.Accounts)
			{
				mExcelView.setCellValue(mRow, mCol++, "Account");
			}
			else if (pDataType == dataType.CasualSale)
			{
				mExcelView.setCellValue(mRow, mCol++, "<Cash Sale>");
			}

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 10);
			}
			// The Reservation List labels the phone columns as the booker's; the data follows
			// whereString's choice of guest or account contact.
			if (mReportName == WebReportName.ReservationList)
			{
				mExcelView.setCellValue(mRow, mCol++, "Booked By Work Phone");
			}
			else if (pDataType == dataType.Reservations)
			{
				mExcelView.setCellValue(mRow, mCol++, "Work Phone");
			}
			else if (pDataType == dataType.Accounts)
			{
				mExcelView.setCellValue(mRow, mCol++, "Landline");
			}
			else if (pDataType == dataType.CasualSale)
			{
				mExcelView.setCellValue(mRow, mCol++, "");
			}

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 10);
			}
			if (mReportName == WebReportName.ReservationList)
			{
				mExcelView.setCellValue(mRow, mCol++, "Booked By Cell");
			}
			else if (pDataType == dataType.Reservations)
			{
				mExcelView.setCellValue(mRow, mCol++, "Cell");
			}
			else if (pDataType == dataType.Accounts)
			{
				mExcelView.setCellValue(mRow, mCol++, "Cell");
			}
			else if (pDataType == dataType.CasualSale)
			{
				mExcelView.setCellValue(mRow, mCol++, "");
			}

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 17);
			}
			if (pDataType == dataType.Reservations)
			{
				mExcelView.setCellValue(mRow, mCol++, "Booked By Email");
			}
			else if (pDataType == dataType.Accounts)
			{
				mExcelView.setCellValue(mRow, mCol++, "Booked By Email");
			}
			else if (pDataType == dataType.CasualSale)
			{
				mExcelView.setCellValue(mRow, mCol++, "");
			}

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 20);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Guest Email" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "0");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
				mExcelView.setColWidth(mCol, 6);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Adult" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "0");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
				mExcelView.setColWidth(mCol, 6);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Child" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 20);
			}
			// Rate or package name, the column just before the money columns and the blank cell in
			// the total rows.
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Rate / Package sold" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 20);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Package Total (Excl. Levies)" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Accom");

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Package Extras (Excl. Levies)" : ""));

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Conference Room Charges");
			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Other Charges");
			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Levies");
			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Payments");

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Expenses");

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Refunds");

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Commission");

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Total");

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
				mExcelView.setColWidth(mCol, 15);
			}
			mExcelView.setCellValue(mRow, mCol++, "Nett Revenue");

			// Bed Nights and Room Nights sit right after Nett Revenue, which is where
			// printReservationRows writes them.
			if (mReportName != WebReportName.RevenueList && mReportName != WebReportName.RevenueListCMS)
			{
				if (!mHeaderColumnsFormatted)
				{
					mExcelView.setColFormat(mCol, "0");
					mExcelView.setColFontSize(mCol, 8);
					mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
					mExcelView.setColWidth(mCol, 10);
				}
				mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Bed Nights" : ""));

				if (!mHeaderColumnsFormatted)
				{
					mExcelView.setColFormat(mCol, "0");
					mExcelView.setColFontSize(mCol, 8);
					mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
					mExcelView.setColWidth(mCol, 10);
				}
				mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Room Nights" : ""));
			}

			if (!mHeaderColumnsFormatted)
			{
				mExcelView.setColFormat(mCol, "@");
				mExcelView.setColFontSize(mCol, 8);
				mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
				mExcelView.setColWidth(mCol, 10);
			}
			mExcelView.setCellValue(mRow, mCol++, (pDataType == dataType.Reservations ? "Username" : ""));

			// Optional columns follow Username in the same order as getExtraFiledsSQLStr, with the
			// Voucher report's own voucher column first.
			if (pDataType == dataType.Reservations)
			{
				if (mReportName == WebReportName.Voucher)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Voucher");
				}
				// Each optional header below is added only when the struct flag that adds its
				// select expression is set.
				if (pReservationByStruct.Nationality)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Nationality");
				}
				if (pReservationByStruct.BusSource)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Business Source");
				}
				if (pReservationByStruct.Province)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Postal - Province / State");
				}
				if (pReservationByStruct.CarReg)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 11);
					}
					mExcelView.setCellValue(mRow, mCol++, "Car Registration");
				}
				if (pReservationByStruct.BookedBy)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Booked By");
				}

				if (pReservationByStruct.PayResp)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Payment Resp.");
				}
				if (pReservationByStruct.ResText1)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, SdlCache.ActiveVenue.ReservationText1.Trim());
				}
				if (pReservationByStruct.ResText2)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, SdlCache.ActiveVenue.ReservationText2.Trim());
				}
				if (pReservationByStruct.ResType)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Reser. Type");
				}
				if (pReservationByStruct.ResStatus)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Reser. Status");
				}
				if (pReservationByStruct.Remarks)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 50);
					}
					mExcelView.setCellValue(mRow, mCol++, "Remarks");
				}
				if (pReservationByStruct.Discount)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Discount");
				}
				if (pReservationByStruct.Eta)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormatText(mCol);
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 8);
					}
					mExcelView.setCellValue(mRow, mCol++, "ETA");
				}
				if (pReservationByStruct.Etd)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormatText(mCol);
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 8);
					}
					mExcelView.setCellValue(mRow, mCol++, "ETD");
				}
				if (pReservationByStruct.Town)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "City/Town");
				}
				if (pReservationByStruct.WebReference)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Web Reference");
				}
				if (pReservationByStruct.ResidentialCountry)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Residential - Country");
				}
				if (pReservationByStruct.ResidentialProvince)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Residential - Province / State");
				}
				if (pReservationByStruct.PostalCountry)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Postal - Country");
				}
				if (pReservationByStruct.ReservationReason)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Reservation Reason");
				}
				if (pReservationByStruct.NoVisits)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "No.of Visits");
				}
				if (pReservationByStruct.Voucher)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "Voucher");
				}
				if (pReservationByStruct.NoCars)
				{
					if (!mHeaderColumnsFormatted)
					{
						mExcelView.setColFormat(mCol, "@");
						mExcelView.setColFontSize(mCol, 8);
						mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
						mExcelView.setColWidth(mCol, 15);
					}
					mExcelView.setCellValue(mRow, mCol++, "No.of Cars");
				}
			}
			// From here on headers only rewrite labels, and mRow points at the first data row.
			mHeaderColumnsFormatted = true;
			mCol = 1;
			mRow++;
		}

		/// <summary>
		/// Runs one query with the given filter and ordering, and prints every row as one group
		/// titled pGroupName. It sets the date range itself, so callers need not. No rows means no
		/// header and no total for the group. Failures are logged and rethrown wrapped.
		/// </summary>
		private async Task printReservationListData(DateTime pStartDate, DateTime pEndDate, ReservationByStruct pReservationByStruct,
			string pFilterSQL, string pOrderBy, string pGroupName)
		{
			try
			{
				mStartDate = pStartDate;
				mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
				DataTable dr = await fetchReservationData(pReservationByStruct, pFilterSQL, pOrderBy);
				// A fresh first-row flag, so this call's first row applies the date and text
				// formats.
				bool lFirst = true;
				if (dr.Rows != null && dr.Rows.Count > 0)
				{
					List<DataRow> lRows = new List<DataRow>();
					foreach (DataRow row in dr.Rows)
					{
						lRows.Add(row);
					}
					printReservationRows(lRows, pGroupName, pReservationByStruct, ref lFirst);
				}
			}
			catch (Exception ex)
			{
				// Logged under the active venue's ID, then rethrown with the original exception as
				// the inner cause.
				CustomLogger.CreateLog(SdlCache.ActiveVenue.VenueID, LordaliaLogType.ErrorReport, "printReservationListData failed", ex);
				throw new Exception("printReservationListData failed", ex);
			}
		}

		private async Task<DataTable> fetchReservationData(ReservationByStruct pReservationByStruct, string pFilterSQL, string pOrderBy)
		{
			List<DBParam> lDBParams = new List<DBParam>();
			lDBParams.Add(new DBParam()
			{
				Name = "@DateArrival",
				DBType = DbType.DateTime,
				Value = mStartDate
			});
			lDBParams.Add(new DBParam()
			{
				Name = "@DateDepart",
				DBType = DbType.DateTime,
				Value = mEndDate
			});

			// Only the reservation status report keeps its mReservationStatus value; every other
			// report resets it on each fetch.
			if (mReportName != WebReportName.ReservationStatuses)
			{
				mReservationStatus = -1;
			}

			// The status clauses come before the caller's filter; both are plain AND conditions,
			// so their order does not change the result.
			string SQLstr = whereString(SdlCache.ActiveVenue.VenueID, pOrderBy, pReservationByStruct) + getStatusWhereString(pReservationByStruct) +
				pFilterSQL;
			// An empty pOrderBy leaves the result unordered and adds no column to the select list.
			if (pOrderBy != "")
			{
				SQLstr = SQLstr + " ORDER BY " + pOrderBy;
			}
			try
			{
				return HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(SQLstr, lDBParams));
			}
			catch (Exception ex)
			{
				// The full SQL text goes into the log to help trace the failure; the wrapped
				// exception still propagates.
				CustomLogger.CreateLog(SdlCache.ActiveVenue.VenueID, LordaliaLogType.ErrorReport, "fetchReservationData failed: " + SQLstr, ex);
				throw new Exception("fetchReservationData SQL error", ex);
			}
		}

		/// <summary>
		/// Writes a group: the header, one line per row, then a bold group total, and adds the
		/// group's sums to the report totals. lCol walks result columns and mCol sheet columns.
		/// They drift apart where columns are merged (car registrations), skipped (voucher) or
		/// conditional (Booked By contact). pFirst is cleared after the first row, so callers
		/// sharing the flag apply formats once.
		/// </summary>
		private void printReservationRows(List<DataRow> pRows, string pGroupName,
			ReservationByStruct pReservationByStruct, ref bool pFirst)
		{
			int lResID = -1;
			int lDatCol = 0;
			int l_Adults = 0, l_Child = 0;
			int nights = 0;
			string relatedName = "";
			string lBookedByFirstName = "";
			string lBookedByLastName = "";
			string lBookedByNumber = "";
			string lBookedByContact = "";

			DateTime lStartDate;
			DateTime lEndDate;
			DateTime lBookDate;
			decimal lPackage;
			decimal lAccom;
			decimal lOtherCharges;
			decimal lConf;
			decimal lPayments;
			decimal lExpenses;
			decimal lLevies;
			decimal lRefunds;
			decimal lComm;
			decimal lPackageExtras;
			// Holds the row's IsConference value. Conference rows get blank bed-night and
			// room-night cells and add nothing to those totals.
			bool lFirst = false;
			decimal gTotalPackage = 0;
			decimal gTotalalAccom = 0;
			decimal gTotalPackageExtras = 0;
			decimal gTotalConf = 0;
			decimal gTotalCharges = 0;
			decimal gPayments = 0;
			decimal gTotalExpenses = 0;
			decimal gTotalRefund = 0;
			decimal gTotalLevies = 0;
			decimal gTotalComm = 0;
			decimal gTotalBeds = 0;
			decimal gTotalRooms = 0;
			int gTotalAdults = 0;
			int gTotalChildren = 0;

			// Leaves a blank row before the group; for the report's first group it moves from row
			// 0 to row 1.
			mRow++;
			printReportHeader(pGroupName, dataType.Reservations, pReservationByStruct);
			bool lIsLastReportTypeBookedBy = (mReportName == WebReportName.BookedBy);
			// True only for Booked By with the contact option; this is the condition under which
			// the contact was selected and its header added.
			bool lPrintPayRespInBookedBy = lIsLastReportTypeBookedBy && pReservationByStruct.BookedByContact;
			// The Voucher report writes the voucher column; other reports step over it.
			bool pIsLastReportTypeVoucher = (mReportName == WebReportName.Voucher);
			foreach (var lRow in pRows)
			{
				mCol = 1;
				int lCol = 0;
				mExcelView.setRowWrapText(mRow);
				// Column 1 holds p_prod.Name, column 2 p_prod.Description and column 3
				// pt_prod.Name. They are written under the Room Code, Room Description and Room
				// Type headers.
				lResID = DBUtils.SQLObjectGetId(lRow[lCol++]);
				string lProductTypeName = DBUtils.SQLObjectGetString(lRow[lCol++]);
				string lProductName = DBUtils.SQLObjectGetString(lRow[lCol++]);
				string lProductDescription = DBUtils.SQLObjectGetString(lRow[lCol++]);
				relatedName = DBUtils.SQLObjectGetString(lRow[lCol++]).Trim();
				// Columns 5 to 7 are the booked-by, paying and tour-operator account names, shown
				// under Booked By, Payment Resp. and Int. Tour Operator.
				lBookedByNumber = DBUtils.SQLObjectGetString(lRow[lCol++]);
				lBookedByFirstName = DBUtils.SQLObjectGetString(lRow[lCol++]);
				lBookedByLastName = DBUtils.SQLObjectGetString(lRow[lCol++]);
				lBookDate = DBUtils.SQLObjectGetDateTime(lRow[lCol++]);
				lStartDate = DBUtils.SQLObjectGetDateTime(lRow[lCol++]);
				lEndDate = DBUtils.SQLObjectGetDateTime(lRow[lCol++]);

				// The contact is selected right after DateDepart, so it has to be read before the
				// guest name columns.
				if (lPrintPayRespInBookedBy)
				{
					lBookedByContact = DBUtils.SQLObjectGetString(lRow[lCol++]);
				}

				mExcelView.setCellValue(mRow, mCol++, lProductTypeName);
				mExcelView.setCellValue(mRow, mCol++, lProductName);
				mExcelView.setCellValue(mRow, mCol++, lProductDescription);
				mExcelView.setCellValue(mRow, mCol++, relatedName);
				// An empty booked-by name means there is no account, shown as <Guest>.
				mExcelView.setCellValue(mRow, mCol++, lBookedByNumber == "" ? "<Guest>" : lBookedByNumber);
				// When there is an account, an empty contact shows <None>; when there is no
				// account, it shows <Guest>.
				if (lPrintPayRespInBookedBy && lBookedByNumber != "")
				{
					mExcelView.setCellValue(mRow, mCol++, lBookedByContact == "" ? "<None>" : lBookedByContact);
				}
				else if (lPrintPayRespInBookedBy && lBookedByNumber == "")
				{
					mExcelView.setCellValue(mRow, mCol++, lBookedByContact == "" ? "<Guest>" : lBookedByContact);
				}
				mExcelView.setCellValue(mRow, mCol++, lBookedByFirstName == "" ? "<Guest>" : lBookedByFirstName);
				mExcelView.setCellValue(mRow, mCol++, lBookedByLastName == "" ? "<Unspecified>" : lBookedByLastName);
				// The reservation ID fills the Folio column.
				mExcelView.setCellValue(mRow, mCol++, lResID);

				// The column gets a date format only on the first row through the shared flag; the
				// cell receives the DateTime's ToString text.
				if (pFirst)
				{
					mExcelView.setColFormat(mCol, "dd/MM/yyyy");
				}
				mExcelView.setCellValue(mRow, mCol++, lBookDate.ToString());

				if (pFirst)
				{
					mExcelView.setColFormat(mCol, "dd/MM/yyyy");
				}
				mExcelView.setCellValue(mRow, mCol++, lStartDate.ToString());

				if (pFirst)
				{
					mExcelView.setColFormat(mCol, "dd/MM/yyyy");
				}
				mExcelView.setCellValue(mRow, mCol++, lEndDate.ToString());

				// Booked By writes first and last name as two cells; other reports write one
				// trimmed name.
				if (lIsLastReportTypeBookedBy)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]));
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]));
				}
				else
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}

				// Work phone and cell follow as text columns, then the booker's email and the
				// guest's email.
				if (pFirst)
				{
					mExcelView.setColFormatText(mCol);
				}
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());

				if (pFirst)
				{
					mExcelView.setColFormatText(mCol);
				}
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());

				// Adults and the child sum must not be null, because Convert.ToInt16 throws on
				// DBNull. The child sum is null if any of the three child fields is. Both counts
				// feed the bed nights below.
				gTotalAdults += (l_Adults = Convert.ToInt16(lRow[lCol++]));
				gTotalChildren += (l_Child = Convert.ToInt16(lRow[lCol++]));

				// Read before the rate name because the select list has the conference flag first.
				lFirst = Convert.ToBoolean(lRow[lCol++]);

				mExcelView.setCellValue(mRow, mCol++, l_Adults);
				mExcelView.setCellValue(mRow, mCol++, l_Child);
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				// Money columns are read in select order (package, accom, conf, other, payments,
				// expenses, refunds, levies, commissions, extras) and written below in header
				// order.
				lPackage = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lAccom = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lConf = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lOtherCharges = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lPayments = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lExpenses = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lRefunds = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lLevies = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lComm = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);
				lPackageExtras = DBUtils.SQLObjectGetDecimal(lRow[lCol++]);

				gTotalPackage += lPackage;
				gTotalalAccom += lAccom;
				gTotalPackageExtras += lPackageExtras;
				gTotalConf += lConf;
				gTotalCharges += lOtherCharges;
				gPayments += lPayments;
				gTotalExpenses += lExpenses;
				gTotalRefund += lRefunds;
				gTotalLevies += lLevies;
				gTotalComm += lComm;

				mExcelView.setCellValue(mRow, mCol++, lPackage);
				mExcelView.setCellValue(mRow, mCol++, lAccom);
				mExcelView.setCellValue(mRow, mCol++, lPackageExtras);
				mExcelView.setCellValue(mRow, mCol++, lConf);
				mExcelView.setCellValue(mRow, mCol++, lOtherCharges);
				mExcelView.setCellValue(mRow, mCol++, lLevies);
				mExcelView.setCellValue(mRow, mCol++, lPayments);
				mExcelView.setCellValue(mRow, mCol++, lExpenses);
				mExcelView.setCellValue(mRow, mCol++, lRefunds);
				mExcelView.setCellValue(mRow, mCol++, lComm);
				// Row Total is every money column except Package. For example, accom 1000, levies
				// 50 and commission 100 give 1150.
				mExcelView.setCellValue(mRow, mCol++, lAccom + lConf + lOtherCharges + lPayments + lExpenses
					+ lLevies + lComm + lPackageExtras + lRefunds);

				// Nett Revenue leaves out payments and refunds.
				mExcelView.setCellValue(mRow, mCol++, lAccom + lConf + lComm + lOtherCharges + lLevies + lExpenses + lPackageExtras);

				// Nights count calendar days between the date parts. Arrival on the 3rd at 14:00
				// and departure on the 5th at 10:00 give 2 nights, and 2 adults with 1 child give
				// 6 bed nights.
				if (!lFirst)
				{
					nights = (lEndDate.Date - lStartDate.Date).Days;
					mExcelView.setCellValue(mRow, mCol++, ((l_Adults + l_Child) * nights).ToString());
					mExcelView.setCellValue(mRow, mCol++, nights.ToString());
					gTotalBeds += ((l_Adults + l_Child) * nights);
					gTotalRooms += nights;
				}
				else
				{
					mExcelView.setCellValue(mRow, mCol++, "");
					mExcelView.setCellValue(mRow, mCol++, "");
				}

				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());

				// The voucher column is always selected. Other reports step over it so lCol stays
				// aligned with the extras.
				if (pIsLastReportTypeVoucher)
				{
					string pVoucher = DBUtils.SQLObjectGetString(lRow[lCol++]).Trim();
					mExcelView.setCellValue(mRow, mCol++, pVoucher);
				}
				else
				{
					lCol++;
				}

				if (pReservationByStruct.Nationality)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.BusSource)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.Province)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				// Two select columns become one cell. 'A1' and 'B2' give 'A1, B2', and a null
				// second registration gives 'A1'. lCol advances twice while mCol advances once.
				if (pReservationByStruct.CarReg)
				{
					string strCarRegs = DBUtils.SQLObjectGetString(lRow[lCol++]).Trim();
					strCarRegs += lRow.IsNull(lCol) ? "" : ", " + DBUtils.SQLObjectGetString(lRow[lCol]).Trim();
					mExcelView.setCellValue(mRow, mCol++, strCarRegs);
					++lCol;
				}
				// A null booked-by or paying account name shows Guest.
				if (pReservationByStruct.BookedBy)
				{
					mExcelView.setCellValue(mRow, mCol++, lRow.IsNull(lCol) ? "Guest" : DBUtils.SQLObjectGetString(lRow[lCol]).Trim());
					lCol++;
				}
				if (pReservationByStruct.PayResp)
				{
					mExcelView.setCellValue(mRow, mCol++, lRow.IsNull(lCol) ? "Guest" : DBUtils.SQLObjectGetString(lRow[lCol]).Trim());
					lCol++;
				}
				if (pReservationByStruct.ResText1)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.ResText2)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.ResType)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.ResStatus)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.Remarks)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.Discount)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.Eta)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.Etd)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.Town)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.WebReference)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.ResidentialCountry)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.ResidentialProvince)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.PostalCountry)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.ReservationReason)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.NoVisits)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}

				if (pReservationByStruct.Voucher)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				if (pReservationByStruct.NoCars)
				{
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[lCol++]).Trim());
				}
				mRow++;
				// Cleared after every row, so only the first row written through this flag applies
				// formats; the caller sees the change through ref.
				pFirst = false;
			}
			// Group sums are added to the report totals only after every row is written.
			mTotalPackage += gTotalPackage;
			mTotalAccom += gTotalalAccom;
			mTotalPackageExtras += gTotalPackageExtras;
			mTotalConf += gTotalConf;
			mTotalCharges += gTotalCharges;
			mTotalPayments += gPayments;
			mTotalExpenses += gTotalExpenses;
			mTotalRefund += gTotalRefund;
			mTotalLevies += gTotalLevies;
			mTotalCommissions += gTotalComm;
			mTotalBeds += gTotalBeds;
			mTotalRooms += gTotalRooms;
			mTotalAdults += gTotalAdults;
			mTotalChildren += gTotalChildren;


			mExcelView.setRowFontBold(mRow);
			// The group total starts at the same column as the grand total, shifted two more
			// columns for Voucher.
			lDatCol = getTotalIndex();
			if (mReportName == WebReportName.Voucher)
			{
				++lDatCol;
				++lDatCol;
			}
			// Same layout as the grand total row, one value per column from the label on.
			mExcelView.setCellValue(mRow, lDatCol++, "Total");
			mExcelView.setCellValue(mRow, lDatCol++, gTotalAdults.ToString("0"));
			mExcelView.setCellValue(mRow, lDatCol++, gTotalChildren.ToString("0"));
			mExcelView.setCellValue(mRow, lDatCol++, "");
			mExcelView.setCellValue(mRow, lDatCol++, gTotalPackage);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalalAccom);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalPackageExtras);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalConf);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalCharges);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalLevies);
			mExcelView.setCellValue(mRow, lDatCol++, gPayments);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalExpenses);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalRefund);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalComm);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalalAccom + gTotalConf + gTotalCharges + gPayments +
				gTotalExpenses + gTotalLevies + gTotalComm + gTotalPackageExtras + gTotalRefund);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalalAccom + gTotalConf + gTotalComm + gTotalLevies +
				 gTotalExpenses + gTotalCharges + gTotalPackageExtras);
			mExcelView.setCellValue(mRow, lDatCol++, gTotalBeds);
			// mRow moves past the total row; the next group's own increment then leaves one blank
			// row.
			mExcelView.setCellValue(mRow, lDatCol++, gTotalRooms);
			mRow++;
		}

		/// <summary>
		/// Decides whether one booked-by group prints, and under which title. Keys of 0 or less are
		/// the guest group, printed as Guest only with pAll or pGuest. Other groups print only when
		/// pBookedBy is -1 or equals the key, the account is in the lookup, and its type passes:
		/// any type under pAll, Consortium always, Company under pAccount, other types under
		/// pCompany.
		/// </summary>
		private void processBookedByGroup(int pGroupAccountID, List<DataRow> pRows, int pBookedBy, bool pAll, bool pGuest, bool pAccount,
			bool pCompany, ReservationByStruct pReservationByStruct, Dictionary<int, AccountsStruct> pAccountLookup, ref bool pFirst)
		{
			// Guest rows arrive under key -1, so any key of 0 or less is treated as no account.
			if (pGroupAccountID <= 0)
			{
				// Guest (NULL account)
				if (pAll || pGuest)
				{
					printReservationRows(pRows, "Guest", pReservationByStruct, ref pFirst);
				}
				return;
			}

			// Only -1 means no single account. pBookedBy of 0, for example, skips every account
			// group and leaves just the guest group.
			if ((pBookedBy != -1) && (pBookedBy != pGroupAccountID))
			{
				return;
			}

			// Accounts missing from the lookup are not printed and add nothing to the totals.
			if (!pAccountLookup.TryGetValue(pGroupAccountID, out AccountsStruct account))
			{
				return;
			}

			// Apply account type filters
			bool shouldPrint = pAll ||
				(pCompany && account.mAccountTypeID != (int)eAccountType.Company && account.mAccountTypeID != (int)eAccountType.Consortium) ||
				(pAccount && account.mAccountTypeID == (int)eAccountType.Company) ||
				(account.mAccountTypeID == (int)eAccountType.Consortium);

			// The group title is the account's name from the lookup.
			if (shouldPrint)
			{
				printReservationRows(pRows, account.mName, pReservationByStruct, ref pFirst);
			}
		}


		/// <summary>
		/// Same rules as processBookedByGroup, except that the guest group needs pAll, since there
		/// is no guest flag here. The caller's lookup holds only active accounts.
		/// </summary>
		private void processPayRespGroup(int pGroupAccountID, List<DataRow> pRows, int pBookedBy, bool pAll, bool pAccount,
			bool pCompany, ReservationByStruct pReservationByStruct, Dictionary<int, AccountsStruct> pAccountLookup, ref bool pFirst)
		{
			// Rows with no paying account are printed as the Guest group only under pAll.
			if (pGroupAccountID <= 0)
			{
				// Guest (NULL account)
				if (pAll)
				{
					printReservationRows(pRows, "Guest", pReservationByStruct, ref pFirst);
				}
				return;
			}

			if ((pBookedBy != -1) && (pBookedBy != pGroupAccountID))
			{
				return;
			}

			if (!pAccountLookup.TryGetValue(pGroupAccountID, out AccountsStruct account))
			{
				return;
			}

			// Apply account type filters
			bool shouldPrint = pAll ||
				(pCompany && account.mAccountTypeID != (int)eAccountType.Company && account.mAccountTypeID != (int)eAccountType.Consortium) ||
				(pAccount && account.mAccountTypeID == (int)eAccountType.Company) ||
				(account.mAccountTypeID == (int)eAccountType.Consortium);

			if (shouldPrint)
			{
				printReservationRows(pRows, account.mName, pReservationByStruct, ref pFirst);
			}
		}

		#endregion Support Methods

		#region nested classes

		private struct myComboBoxItem
		{
			public int mID;
			public string mDesc;
			public bool mIsAcc;
			/// <summary>
			/// Shows the trimmed description.
			/// </summary>
			public override string ToString()
			{
				return mDesc.Trim();
			}
		}

		/// <summary>
		/// ID and name pair parsed from the venue-name API response in getVenueNamesOnReservations.
		/// </summary>
		private struct VenueNameID
		{
			public int VenueID;
			public string Name;
		}

		/// <summary>
		/// Report kind held in mReportName; it steers column layout, the position of the total
		/// labels and the style of the grand total.
		/// </summary>
		private enum WebReportName
		{
			ReservationType,
			BusinessSource,
			BookedBy,
			PayResponsibility,
			PayPercentage,
			Rate,
			Employee,
			Nationality,
			UserDefined,
			ReservationStatuses,
			Room,
			RoomType,
			ReservationList,
			RevenueList,
			RevenueListCustom,
			RevenueListCMS,
			RevenueListCMSCustom,
			ProvinceState,
			ReservationReason,
			Voucher,
			OwnWebsite
		}

		/// <summary>
		/// Chooses the label set in printReportHeader: reservation headers, or the account and
		/// cash-sale variants with mostly blank labels.
		/// </summary>
		private enum dataType
		{
			Reservations,
			Accounts,
			CasualSale
		}

		#endregion
	}
}
