/*
 * Restores a backup tree from disk into the store. It walks the directories, reads each one's
 * serialized metadata file and hands it to a restorer picked by the metadata's content type. For
 * each directory, missing ancestor folders are created top-down first. Then the restorer restores
 * the contents, and the walk recurses into every subdirectory. Failures from restorers and from
 * directory creation are re-raised as this class's events and do not stop the walk. Separate
 * static helpers rebuild one CDO item from a zip stream: the metadata entry supplies content
 * class, message class and properties, and the first other entry fills the item's stream.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using CDO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

namespace ExchangeBackup
{
	public sealed class RestoreManager
	{
		public event RestorerItemFailedEventHandler RestoreItemFailed;
		public event RestorerItemFailedEventHandler CreateDirectoryFailed;

		public void Restore(string restorePath, Session session, RestoreMode mode)
		{
			RestorerRecursiveProc(restorePath, session, mode);
		}

		
		/// <summary>
		/// Any content type not listed gives null. The recursive walk then skips that directory and
		/// everything below it.
		/// </summary>
		public static IRestorer GetRestorer(Metadata metadata)
		{
			IRestorer restorer = null;
			switch (metadata.ContentType)
			{
				case "PublicFolder":
					restorer = new PublicFolderRestorer();
					break;
				case "MailBox" :
					restorer = new MailBoxRestorer();
					break;
				case "MailBoxFolder":
					restorer = new MailBoxFolderRestorer();
					break;
				case "AddressList":
					restorer = new AddressListRestorer();
					break;
			}
			return restorer;
		}

		public static Metadata GetMetadata(DirectoryInfo storePath)
		{
			Metadata metadata = null;
			// Only the first matching file is read. A directory without one yields null, which
			// also ends the walk at that directory.
			FileInfo[] metaDataInfo = storePath.GetFiles(Configuration.MetaDataFileName + ".rbexag");
			if (metaDataInfo.Length > 0)
			{
				using (Stream stream = File.OpenRead(metaDataInfo[0].FullName))
				{
					metadata = (Metadata)Metadata.MetadataSerializer.Deserialize(stream);
				}
			} 
			return metadata;
		}

		public static Metadata GetMetadataFromZip(Stream inputStream)
		{
			ZipInputStream sourceZip = new ZipInputStream(inputStream);
			ZipEntry entry;
			Metadata metadata = null;
			while ((entry = sourceZip.GetNextEntry()) != null)
			{
				// Entry names are compared case-insensitively. The matching entry is copied fully
				// into memory before it is deserialized, the loop stops at the first match, and
				// null is returned when no entry matches.
				if(string.Compare(entry.Name,Configuration.MetaDataFileName,true) == 0)
				{
					MemoryStream outputStream = new MemoryStream();
					int count = 2048; 
					byte[] data = new byte[2048]; 
					
					while (true)
					{ 
						count = sourceZip.Read(data, 0, data.Length); 
						if (count > 0)
						{ 
							outputStream.Write(data, 0, count); 
						}
						else
						{ 
							break; 
						} 
					} 
					outputStream.Capacity = Convert.ToInt32(outputStream.Length);
					outputStream.Position = 0; 
					metadata = (Metadata)Metadata.MetadataSerializer.Deserialize(outputStream);
					outputStream.Close();
					break;
				}
			}
			return metadata;
		}

		private static void FillItemStreamFromZip(Stream inputStream,ADODB.Stream itemStream)
		{
			ZipInputStream sourceZip = new ZipInputStream(inputStream);
			ZipEntry entry;
			
			while ((entry = sourceZip.GetNextEntry()) != null)
			{
				// Only the first entry that is not the metadata file is copied, as binary or text
				// according to the item stream's type. The stream is then flushed and closed, and
				// later entries are ignored.
				if(string.Compare(entry.Name,Configuration.MetaDataFileName,true) != 0)
				{
					if (itemStream.Type == ADODB.StreamTypeEnum.adTypeBinary)
					{
						int count = 2048; 
						byte[] data = new byte[2048]; 
						while (true)
						{ 
							count = sourceZip.Read(data, 0, data.Length); 
							if (count > 0)
							{ 
								// ADODB Stream.Write takes a whole array, so a short read is
								// copied into an array of exactly count bytes. For example, 5000
								// bytes arrive as writes of 2048, 2048 and 904.
								if (count ==2048)
								{
									itemStream.Write(data);
								}
								else
								{
									byte[] buffer  = new byte[count];
									Array.Copy(data,0,buffer,0,count);
									itemStream.Write(buffer);
								}
							}
							else
							{ 
								break; 
							} 
						} 
					}

					if (itemStream.Type == ADODB.StreamTypeEnum.adTypeText)
					{
						int count = 2048; 
						byte[] data = new byte[2048]; 
						Stream outputStream = new MemoryStream();
						byte[] buffer  = null;
						while (true)
						{ 
							count = sourceZip.Read(data, 0, data.Length); 
							if (count > 0)
							{ 
								if (count ==2048)
								{
									outputStream.Write(data,0,data.Length);
								}
								else
								{
									buffer  = new byte[count];
									Array.Copy(data,0,buffer,0,count);
									outputStream.Write(buffer,0,buffer.Length);
								}
							}
							else
							{ 
								break; 
							} 
						}
						
						outputStream.Position = 0;
						// The entry is buffered in full before UTF-8 decoding, so a multi-byte
						// character split across two 2048-byte reads is still decoded intact.
						StreamReader reader = new StreamReader(outputStream,Encoding.UTF8);
						string str = reader.ReadToEnd();
						itemStream.WriteText(str,ADODB.StreamWriteEnum.adWriteChar);
					}
					itemStream.Flush();
					itemStream.Close();
					break;
				}
			}
		}

		public static IDataSource RestoreItem(Stream inputStream)
		{
			if (inputStream == null)
			{
				throw new ArgumentNullException("inputStream");
			}

			CDO.IDataSource retItem;
			ADODB.Fields fields;
			ADODB.Stream itemStream;

			object item = null;
			Metadata metadata = null;
			
			// 1. Get Metadata
			metadata = GetMetadataFromZip(inputStream);

			// 2. Create CDO:Item and ADODB.Fields			
			item = new CDO.Item();
			fields = ((Item)item).Fields;
			itemStream = ((CDO.Item)item).GetStream();

			// 3. Set ContentClass and MapiClass
			((Item)item).ContentClass = metadata.ContentClass;
			// The metadata's MAPI class goes into the outlook message class field as a string of
			// up to 255 characters.
			fields.Append(@"http://schemas.microsoft.com/exchange/outlookmessageclass", ADODB.DataTypeEnum.adVarChar, 255, 0, metadata.MapiClass);
			retItem =(CDO.IDataSource) item;
			// 5. Restore Technical Info
			if (itemStream != null)
			{
				// The metadata pass has already consumed the zip, so the input is rewound and read
				// a second time; it must be seekable.
				inputStream.Position = 0;
				FillItemStreamFromZip(inputStream,itemStream);
			}
			// The input is closed here, before the properties are added, so it cannot be read
			// again after this call.
			inputStream.Close();

			// 4. Fill CDO:Item's fields from Metadata
			foreach (MetadataProperty prop in metadata.Properties)
			{
				// Properties are appended after the stream content has been written. Any append
				// failure propagates out of AppendProperty and ends this loop.
				AppendProperty(fields, prop);
			}
			return retItem;
		}
		
		private static void AppendProperty(ADODB.Fields itemFields , MetadataProperty property)
		{
			try
			{
				// Array values are appended as variable binary and all others as variants. Any
				// failure is rethrown as a generic exception that wraps the original, whatever its
				// cause.
				if (property.Value is System.Array)
				{
					itemFields.Append(property.Name , ADODB.DataTypeEnum.adVarBinary, 8, 0, property.Value);
				}
				else
				{
					itemFields.Append(property.Name , ADODB.DataTypeEnum.adVariant, 8, 0, property.Value);
				}
				itemFields.Update();
			}
			catch(Exception e)
			{
				throw new Exception(property.Name + " Is already here",e);
			}
		}

		/// <summary>
		/// The walk is depth-first, and a directory's item is restored before its subdirectories,
		/// so a folder exists before its children are restored. A failed directory creation is
		/// reported through CreateDirectoryFailed, but the restore of that directory still goes
		/// ahead.
		/// </summary>
		private void RestorerRecursiveProc(string restorePath, Session session, RestoreMode mode)
		{
			Metadata metadata = GetMetadata(new DirectoryInfo(restorePath));
			if (metadata == null)
			{
				return;
			}

			IRestorer restorer = GetRestorer(metadata);
			if (restorer == null)
			{
				return;
			}

			restorer.Init(restorePath, metadata, session);
			//Create parent directory
			try
			{
				CreateItem(restorer, session);
			}
			catch (RestorerCreateDirectoryException e)
			{
				RestorerItemFailedEventArgs restorerArgs = new RestorerItemFailedEventArgs(metadata.Href, e);
				OnCreateDirectoryFailed(restorerArgs);
			}

			// The handler is attached after Init and before Restore, so item failures during this
			// directory's restore surface as this manager's RestoreItemFailed event.
			restorer.RestoreItemFailed += new RestorerItemFailedEventHandler(restorer_RestoreItemFailed);
			restorer.Restore(mode);
			
			DirectoryInfo info = new DirectoryInfo(restorePath);
			foreach (DirectoryInfo dir in info.GetDirectories())
			{
				RestorerRecursiveProc(dir.FullName, session, mode);
			}

			
		}
			
		private void restorer_RestoreItemFailed(object sender, RestorerItemFailedEventArgs e)
		{
			OnRestorerItemFailed(e);
		}
		
		private void OnCreateDirectoryFailed(RestorerItemFailedEventArgs e)
		{
			if (CreateDirectoryFailed != null)
			{
				CreateDirectoryFailed(this, e);
			}
		}
	
		private void OnRestorerItemFailed(RestorerItemFailedEventArgs e)
		{
			if (RestoreItemFailed != null)
			{
				RestoreItemFailed(this, e);
			}
		}

		/// <summary>
		/// Walks up the metadata Parent chain, pushing each level whose directory is missing, and
		/// stops at the first existing one or at the root. Popping then creates directories
		/// outermost first. For example, if A exists but A/B and A/B/C do not, C is pushed then B,
		/// so B is created before C.
		/// </summary>
		private void CreateItem(IRestorer restorer, Session session)
		{			
			Stack parentStack = new Stack();
			
			while (restorer != null)
			{
				if(restorer.DirectoryExist()) break;

				parentStack.Push(restorer);
				Metadata parentMetadata = restorer.Metadata.Parent;
				if (parentMetadata == null) break;
				restorer = GetRestorer(parentMetadata);
				// Ancestor restorers get a null restore path because this method uses them only to
				// test for and create their directories.
				restorer.Init(null, parentMetadata, session);
			}
			while (parentStack.Count != 0)
			{
				restorer = (IRestorer)parentStack.Pop();
				restorer.CreateDirectory();
			}
		}
	}
}
