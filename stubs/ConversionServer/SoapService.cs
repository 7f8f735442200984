// Stands in for the conversion server's WCF endpoint (contract IFileConverterProService2,
// basicHttpBinding: SOAP 1.1, text encoding). Answers the 7 operations the client calls, in the
// XML its DataContractSerializer reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ConversionServer
{
    /// <summary>
    /// A SOAP fault to answer (HTTP 500); the client throws it as a FaultException with this
    /// message.
    /// </summary>
    public class SoapFault : Exception
    {
        public SoapFault(string message) : base(message) { }
    }

    public class SoapService
    {
        public static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string ActionPrefix = "http://tempuri.org/IFileConverterProService2/";
        private static readonly XNamespace Tns = "http://tempuri.org/";
        private static readonly XNamespace Dc = "http://schemas.datacontract.org/2004/07/FileConverter.Core.Pro.WCF";
        private static readonly XNamespace Arrays = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        private readonly ServerSettings settings;
        private readonly Converter converter;

        public SoapService(ServerSettings settings, Converter converter)
        {
            this.settings = settings;
            this.converter = converter;
        }

        /// <summary>
        /// The reply envelope for one request envelope. The operation is the SOAPAction's last
        /// part, or else the name of the body's element.
        /// </summary>
        public XDocument Answer(string soapAction, XDocument request, string userName, out bool fault)
        {
            fault = false;
            try
            {
                XElement call = request.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
                if (call == null)
                    throw new SoapFault("The request has no SOAP body.");
                string operation = (soapAction ?? "").Trim('"');
                // An action that lacks the contract's prefix, or no SOAPAction at all, falls back
                // to the name of the body's first element in this stub, unlike a WCF endpoint,
                // which answers an action it does not know with a ContractFilter mismatch fault.
                operation = operation.StartsWith(ActionPrefix) ? operation.Substring(ActionPrefix.Length) : call.Name.LocalName;
                XElement result = Dispatch(operation, call, userName);
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + operation + " " + Describe(call) + "-> " + Describe(result));
                return Envelope(new XElement(Tns + (operation + "Response"), result));
            }
            catch (Exception ex) when (ex is SoapFault || ex is InvalidOperationException || ex is FormatException)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " fault: " + ex.Message);
                fault = true;
                return Envelope(new XElement(Soap + "Fault",
                    new XElement("faultcode", "s:Client"),
                    new XElement("faultstring", new XAttribute(XNamespace.Xml + "lang", "en-US"), ex.Message)));
            }
        }

        private XElement Dispatch(string operation, XElement call, string userName)
        {
            XName result = Tns + (operation + "Result");
            switch (operation)
            {
                case "GetServerVersion":
                    return new XElement(result, settings.ServerVersion);
                case "GetSettingsCollection":
                    return DataContract(result, settings.Profiles.Select(EngineSettings));
                case "UploadJobEx5":
                    return UploadJobEx5(result, call, userName);
                case "GetStatus":
                    {
                        ServerJob job = converter.Find(Text(call, "jobID"));
                        return new XElement(result, job == null ? JobStatus.NotFound : job.Status);
                    }
                case "GetJob":
                    {
                        string jobGuid = Text(call, "jobID");
                        ServerJob job = converter.Find(jobGuid);
                        if (job == null)
                            job = new ServerJob { Guid = null, Status = JobStatus.NotFound, Errors = "No job " + jobGuid + "." };
                        lock (job)
                            return DataContract(result, JobResult(job));
                    }
                case "GetResultExt":
                    converter.FindConverted(Text(call, "jobID"), Int(call, "index"));
                    return new XElement(result, "pdf");
                case "DownloadResult":
                    {
                        byte[] data = converter.Download(Text(call, "jobID"), Int(call, "index"), System.Xml.XmlConvert.ToBoolean(Text(call, "removeFile") ?? "false"));
                        return new XElement(result, Convert.ToBase64String(data));
                    }
                default:
                    throw new SoapFault("The operation '" + operation + "' is not offered by this server.");
            }
        }

        /// <summary>
        /// A refused upload is answered as the contract reports errors: a JobResult with Errors
        /// and without JobGuid and pages.
        /// </summary>
        private XElement UploadJobEx5(XName result, XElement call, string userName)
        {
            ServerJob job;
            try
            {
                byte[] data = Convert.FromBase64String(Text(call, "data") ?? "");
                job = converter.Upload(Text(call, "ext"), Text(call, "settingsName"), Text(call, "label"), userName, data);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is FormatException)
            {
                job = new ServerJob { Guid = null, Label = Text(call, "label"), UserName = userName, Status = JobStatus.Failed, Errors = ex.Message, Created = DateTime.Now };
            }
            lock (job)
                return DataContract(result, JobResult(job));
        }

        /// <summary>
        /// JobResult's members, by name in ordinal order as DataContractSerializer writes and
        /// reads them.
        /// </summary>
        private static IEnumerable<XElement> JobResult(ServerJob job)
        {
            yield return Member("ConversionStartedDate", Date(job.Started));
            yield return Member("ConversionStartedDateISO", Iso(job.Started));
            yield return Member("CreationDate", Date(job.Created));
            yield return Member("CreationDateISO", Iso(job.Created));
            yield return Member("Errors", job.Errors);
            yield return Member("FinishedDate", Date(job.Finished));
            yield return Member("FinishedDateISO", Iso(job.Finished));
            yield return Member("JobGuid", job.Guid);
            yield return Member("JobID", job.Id.ToString(CultureInfo.InvariantCulture));
            yield return Member("JobLabel", job.Label);
            yield return Member("PageCount", job.PageCount.ToString(CultureInfo.InvariantCulture));
            yield return Member("PdfData", null);
            yield return Member("Status", job.Status.ToString(CultureInfo.InvariantCulture));
            yield return Member("UserName", job.UserName);
        }

        private static XElement EngineSettings(Profile profile)
        {
            return new XElement(Dc + "EngineSettings",
                Member("Description", profile.Description),
                StringArray("InputFormats", profile.InputFormats),
                Member("Name", profile.Name),
                StringArray("OutputFormats", profile.OutputFormats));
        }

        private static XElement DataContract(XName name, object content)
        {
            return new XElement(name,
                new XAttribute(XNamespace.Xmlns + "a", Dc),
                new XAttribute(XNamespace.Xmlns + "i", Xsi),
                content);
        }

        private static XElement Member(string name, string value)
        {
            if (value == null)
                return new XElement(Dc + name, new XAttribute(Xsi + "nil", "true"));
            return new XElement(Dc + name, value);
        }

        private static XElement StringArray(string name, string[] values)
        {
            if (values == null)
                return Member(name, null);
            return new XElement(Dc + name,
                new XAttribute(XNamespace.Xmlns + "b", Arrays),
                values.Select(v => new XElement(Arrays + "string", v)));
        }

        private static string Date(DateTime date)
        {
            return date.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        }

        private static string Iso(DateTime date)
        {
            return date == DateTime.MinValue ? null : date.ToString("s", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A parameter's text; null when absent or nil.
        /// </summary>
        private static string Text(XElement call, string parameter)
        {
            XElement e = call.Element(Tns + parameter);
            if (e == null || (string)e.Attribute(Xsi + "nil") == "true")
                return null;
            return e.Value;
        }

        private static int Int(XElement call, string parameter)
        {
            return int.Parse(Text(call, parameter) ?? "0", CultureInfo.InvariantCulture);
        }

        private static XDocument Envelope(XElement body)
        {
            return new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body", body)));
        }

        /// <summary>
        /// A short text of a call or result for the console: its parameters, long ones by size.
        /// </summary>
        private static string Describe(XElement element)
        {
            if (!element.HasElements)
                return (element.Value.Length > 60 ? element.Value.Length + " chars" : element.Value) + " ";
            return string.Concat(element.Elements().Where(e => !e.IsEmpty).Select(e => e.Name.LocalName + "=" + (e.Value.Length > 60 ? e.Value.Length + " chars" : e.Value) + " "));
        }
    }
}
