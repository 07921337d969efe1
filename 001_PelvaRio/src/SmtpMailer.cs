using System;
using System.Collections;

namespace PelvaRio
{
	public class SmtpMailer
	{
		public ArrayList address;
		public ArrayList threads;
		public int totalCount;
		public event Log OnSuccess;
		public event Log OnFail;
		public event ProgressView OnEnd;
		public SmtpMailer(MailManager manager, JobInfo job) { throw new NotImplementedException(); }
		public void Start(AddressWorkMaker addrWork) { throw new NotImplementedException(); }
		public void Stop() { throw new NotImplementedException(); }
	}
}
