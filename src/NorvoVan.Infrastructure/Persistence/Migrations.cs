/*
 * Holds the ordered list of SQLite schema scripts for the local office database, each paired with
 * an integer version from 1 to 17, plus a constant naming the highest version. Each script builds
 * on the tables left by the ones before it: later versions alter, index, backfill or seed tables
 * created earlier. They are meant to run in ascending order against a database already at the
 * preceding version. Besides creating tables and indexes, several scripts seed rows and copy or
 * rewrite existing data. Rules are kept in the schema itself through unique partial indexes, CHECK
 * constraints and single-row tables pinned to id 1.
 */
namespace NorvoVan.Infrastructure;

/// <summary>
/// Ordered schema migrations for the local office database, one entry per schema version.
/// </summary>
internal static class Migrations
{
    /// <summary>
    /// Equals the version of the last entry in All, which lists versions 1 to 17 in ascending order
    /// with no gaps. A new script goes at the end with the next number, and this value rises with
    /// it. Only version 1 guards all its statements with IF NOT EXISTS. Version 2 adds columns with
    /// ALTER TABLE, and later versions use plain CREATE, so every script after the first fails if
    /// run a second time on a database that already has its changes.
    /// </summary>
    public const int CurrentVersion = 17;

    /// <summary>
    /// Several scripts change data as well as shape. Version 8 numbers existing Confirmed receipts
    /// by imported_utc, then id: with three such receipts they get R000001 to R000003, and
    /// receipt_sequence.next_value becomes 4. Version 10 seeds template bodies holding a literal
    /// backslash-n, because neither the raw C# string nor SQLite expands it, then swaps each for a
    /// real line break with char(10). Version 15 copies the Quote, Invoice and CreditNote counters
    /// into document_numbering_config with an empty suffix and padding 6; the Refund row added in
    /// version 12 is not copied.
    /// </summary>
    public static readonly IReadOnlyList<Migration> All =
    [
        new(1, """
            CREATE TABLE IF NOT EXISTS schema_migrations(version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS business_workspace(id TEXT PRIMARY KEY, setup_completed INTEGER NOT NULL DEFAULT 0, created_utc TEXT NOT NULL, setup_completed_utc TEXT NULL);
            CREATE TABLE IF NOT EXISTS business_profile(workspace_id TEXT PRIMARY KEY REFERENCES business_workspace(id), business_name TEXT NOT NULL, trading_name TEXT NULL, business_structure TEXT NOT NULL, business_style TEXT NOT NULL, updated_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS vat_settings(workspace_id TEXT PRIMARY KEY REFERENCES business_workspace(id), is_registered INTEGER NOT NULL, vat_number TEXT NULL, updated_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS department_configuration(workspace_id TEXT NOT NULL REFERENCES business_workspace(id), department_id TEXT NOT NULL, is_enabled INTEGER NOT NULL, updated_utc TEXT NOT NULL, PRIMARY KEY(workspace_id, department_id));
            CREATE INDEX IF NOT EXISTS ix_department_configuration_enabled ON department_configuration(workspace_id, is_enabled);
            CREATE TABLE IF NOT EXISTS attention_items(id TEXT PRIMARY KEY, category TEXT NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL, source_department_id TEXT NOT NULL, created_utc TEXT NOT NULL, resolved_utc TEXT NULL);
            CREATE INDEX IF NOT EXISTS ix_attention_items_active ON attention_items(resolved_utc, category);
            CREATE TABLE IF NOT EXISTS audit_events(id TEXT PRIMARY KEY, occurred_utc TEXT NOT NULL, event_type TEXT NOT NULL, entity_reference TEXT NOT NULL, safe_metadata TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_audit_events_time ON audit_events(occurred_utc);
            CREATE TABLE IF NOT EXISTS app_settings(setting_key TEXT PRIMARY KEY, setting_value TEXT NOT NULL, updated_utc TEXT NOT NULL);
            """),
        new(2, """
            ALTER TABLE audit_events ADD COLUMN sequence INTEGER NULL;
            ALTER TABLE audit_events ADD COLUMN integrity_version INTEGER NULL;
            ALTER TABLE audit_events ADD COLUMN previous_mac TEXT NULL;
            ALTER TABLE audit_events ADD COLUMN event_mac TEXT NULL;
            CREATE UNIQUE INDEX IF NOT EXISTS ix_audit_events_sequence ON audit_events(sequence) WHERE sequence IS NOT NULL;
            CREATE TABLE IF NOT EXISTS security_settings(workspace_id TEXT PRIMARY KEY REFERENCES business_workspace(id), recovery_key_confirmed INTEGER NOT NULL DEFAULT 0, backup_destination TEXT NULL, last_successful_backup_utc TEXT NULL, automatic_backup_enabled INTEGER NOT NULL DEFAULT 0, retention_count INTEGER NOT NULL DEFAULT 7, updated_utc TEXT NOT NULL);
            """),
        new(3, """
            CREATE TABLE customer_accounts(id TEXT PRIMARY KEY,kind TEXT NOT NULL,display_name TEXT NOT NULL,comparison_name TEXT NOT NULL,legal_name TEXT NULL,relationship_state TEXT NOT NULL,pipeline_state TEXT NOT NULL,legal_form TEXT NOT NULL,legal_form_origin TEXT NOT NULL,needs_review INTEGER NOT NULL DEFAULT 0,is_archived INTEGER NOT NULL DEFAULT 0,do_not_contact INTEGER NOT NULL DEFAULT 0,suppression_reason TEXT NULL,follow_up_on TEXT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL,last_activity_utc TEXT NOT NULL);
            CREATE INDEX ix_customer_accounts_name ON customer_accounts(comparison_name);
            CREATE INDEX ix_customer_accounts_relationship ON customer_accounts(relationship_state,is_archived);
            CREATE INDEX ix_customer_accounts_pipeline ON customer_accounts(pipeline_state,is_archived);
            CREATE INDEX ix_customer_accounts_follow_up ON customer_accounts(follow_up_on,is_archived,do_not_contact);
            CREATE INDEX ix_customer_accounts_review ON customer_accounts(needs_review,is_archived);
            CREATE TABLE customer_contacts(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES customer_accounts(id),first_name TEXT NULL,last_name TEXT NULL,display_name TEXT NOT NULL,comparison_name TEXT NOT NULL,is_primary INTEGER NOT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE INDEX ix_customer_contacts_account ON customer_contacts(account_id,is_primary);
            CREATE INDEX ix_customer_contacts_name ON customer_contacts(comparison_name);
            CREATE TABLE customer_contact_methods(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES customer_accounts(id),contact_id TEXT NULL REFERENCES customer_contacts(id),kind TEXT NOT NULL,display_value TEXT NOT NULL,normalized_value TEXT NOT NULL,validation_state TEXT NOT NULL,phone_classification TEXT NULL,is_primary INTEGER NOT NULL,created_utc TEXT NOT NULL);
            CREATE INDEX ix_contact_methods_account ON customer_contact_methods(account_id,kind);
            CREATE INDEX ix_contact_methods_normalized ON customer_contact_methods(kind,normalized_value);
            CREATE TABLE customer_websites(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES customer_accounts(id),display_value TEXT NOT NULL,canonical_uri TEXT NULL,normalized_domain TEXT NULL,validation_state TEXT NOT NULL,is_primary INTEGER NOT NULL);
            CREATE INDEX ix_customer_websites_domain ON customer_websites(normalized_domain);
            CREATE TABLE customer_addresses(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES customer_accounts(id),line1 TEXT NULL,line2 TEXT NULL,town TEXT NULL,county TEXT NULL,postcode_display TEXT NULL,postcode_normalized TEXT NULL,is_primary INTEGER NOT NULL);
            CREATE INDEX ix_customer_addresses_location ON customer_addresses(postcode_normalized,town);
            CREATE TABLE customer_preferences(account_id TEXT PRIMARY KEY REFERENCES customer_accounts(id),preferred_contact_method TEXT NOT NULL,marketing_consent TEXT NOT NULL,appointment_notifications_allowed INTEGER NOT NULL,waiting_list_notifications_allowed INTEGER NOT NULL,updated_utc TEXT NOT NULL);
            CREATE TABLE customer_notes(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES customer_accounts(id),text TEXT NOT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE INDEX ix_customer_notes_account ON customer_notes(account_id,created_utc);
            CREATE TABLE customer_tags(id TEXT PRIMARY KEY,name TEXT NOT NULL,comparison_name TEXT NOT NULL UNIQUE);
            CREATE TABLE customer_account_tags(account_id TEXT NOT NULL REFERENCES customer_accounts(id),tag_id TEXT NOT NULL REFERENCES customer_tags(id),PRIMARY KEY(account_id,tag_id));
            CREATE TABLE customer_activity(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES customer_accounts(id),occurred_utc TEXT NOT NULL,activity_type TEXT NOT NULL,safe_summary TEXT NOT NULL,import_batch_id TEXT NULL);
            CREATE INDEX ix_customer_activity_account ON customer_activity(account_id,occurred_utc DESC);
            CREATE TABLE customer_suppression_history(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES customer_accounts(id),occurred_utc TEXT NOT NULL,is_suppressed INTEGER NOT NULL,reason_code TEXT NULL);
            CREATE TABLE import_batches(id TEXT PRIMARY KEY,source_label TEXT NOT NULL,source_type TEXT NOT NULL,sheet_name TEXT NULL,started_utc TEXT NOT NULL,completed_utc TEXT NULL,status TEXT NOT NULL,rows_read INTEGER NOT NULL DEFAULT 0,records_created INTEGER NOT NULL DEFAULT 0,records_merged INTEGER NOT NULL DEFAULT 0,rows_skipped INTEGER NOT NULL DEFAULT 0,rows_needing_review INTEGER NOT NULL DEFAULT 0,source_sha256 TEXT NOT NULL);
            CREATE INDEX ix_import_batches_hash ON import_batches(source_sha256,status);
            CREATE TABLE import_source_rows(id TEXT PRIMARY KEY,batch_id TEXT NOT NULL REFERENCES import_batches(id),source_row_number INTEGER NOT NULL,raw_values_json TEXT NOT NULL,decision TEXT NOT NULL,canonical_account_id TEXT NULL REFERENCES customer_accounts(id),created_utc TEXT NOT NULL,UNIQUE(batch_id,source_row_number));
            CREATE TABLE import_field_mappings(id TEXT PRIMARY KEY,batch_id TEXT NOT NULL REFERENCES import_batches(id),source_column TEXT NOT NULL,target_field TEXT NULL,was_suggested INTEGER NOT NULL);
            CREATE TABLE duplicate_candidates(id TEXT PRIMARY KEY,batch_id TEXT NOT NULL REFERENCES import_batches(id),source_row_number INTEGER NOT NULL,existing_account_id TEXT NOT NULL REFERENCES customer_accounts(id),confidence TEXT NOT NULL,reason_codes TEXT NOT NULL,decision TEXT NOT NULL,created_utc TEXT NOT NULL);
            CREATE INDEX ix_duplicate_candidates_review ON duplicate_candidates(decision,batch_id);
            """),
        new(4, """
            CREATE TABLE jobs(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),primary_contact_id TEXT NULL REFERENCES customer_contacts(id),title TEXT NOT NULL,description TEXT NULL,address_line1 TEXT NULL,address_line2 TEXT NULL,town TEXT NULL,county TEXT NULL,postcode TEXT NULL,notes TEXT NULL,status TEXT NOT NULL,target_date TEXT NULL,completed_utc TEXT NULL,is_archived INTEGER NOT NULL DEFAULT 0,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL,future_quote_id TEXT NULL,future_invoice_id TEXT NULL);
            CREATE INDEX ix_jobs_customer ON jobs(customer_id,is_archived,updated_utc);CREATE INDEX ix_jobs_status ON jobs(status,is_archived,target_date);
            CREATE TABLE job_status_history(id TEXT PRIMARY KEY,job_id TEXT NOT NULL REFERENCES jobs(id),occurred_utc TEXT NOT NULL,old_status TEXT NULL,new_status TEXT NOT NULL);
            CREATE TABLE appointments(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),job_id TEXT NULL REFERENCES jobs(id),contact_id TEXT NULL REFERENCES customer_contacts(id),resource_id TEXT NULL,title TEXT NOT NULL,start_utc TEXT NOT NULL,end_utc TEXT NOT NULL,time_zone_id TEXT NOT NULL,location TEXT NULL,notes TEXT NULL,status TEXT NOT NULL,confirmation_status TEXT NOT NULL,reminder_minutes_before INTEGER NULL,reminder_intent_created INTEGER NOT NULL DEFAULT 0,series_id TEXT NULL,occurrence_index INTEGER NOT NULL DEFAULT 0,source TEXT NOT NULL,is_archived INTEGER NOT NULL DEFAULT 0,cancelled_utc TEXT NULL,cancellation_reason TEXT NULL,cancelled_by TEXT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE INDEX ix_appointments_range ON appointments(start_utc,end_utc,status,is_archived);CREATE INDEX ix_appointments_customer ON appointments(customer_id,start_utc);CREATE INDEX ix_appointments_job ON appointments(job_id,start_utc);CREATE INDEX ix_appointments_series ON appointments(series_id,occurrence_index);
            CREATE TABLE appointment_status_history(id TEXT PRIMARY KEY,appointment_id TEXT NOT NULL REFERENCES appointments(id),occurred_utc TEXT NOT NULL,old_status TEXT NULL,new_status TEXT NOT NULL,safe_reason TEXT NULL);
            CREATE TABLE recurrence_series(id TEXT PRIMARY KEY,kind TEXT NOT NULL,interval_value INTEGER NOT NULL,time_zone_id TEXT NOT NULL,local_time TEXT NOT NULL,created_utc TEXT NOT NULL);
            CREATE TABLE business_hours(day_of_week INTEGER PRIMARY KEY,is_open INTEGER NOT NULL,opens TEXT NOT NULL,closes TEXT NOT NULL);
            CREATE TABLE schedule_blocks(id TEXT PRIMARY KEY,title TEXT NOT NULL,start_utc TEXT NOT NULL,end_utc TEXT NOT NULL,time_zone_id TEXT NOT NULL,kind TEXT NOT NULL,created_utc TEXT NOT NULL);CREATE INDEX ix_schedule_blocks_range ON schedule_blocks(start_utc,end_utc);
            CREATE TABLE waiting_list_entries(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),service_type TEXT NOT NULL,required_duration_minutes INTEGER NOT NULL,notify_for_slot INTEGER NOT NULL,earliest_date TEXT NULL,latest_date TEXT NULL,preferred_days TEXT NULL,earliest_time TEXT NULL,latest_time TEXT NULL,location_constraint TEXT NULL,priority INTEGER NOT NULL,state TEXT NOT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);CREATE INDEX ix_waiting_list_active ON waiting_list_entries(state,notify_for_slot,priority DESC,created_utc);
            CREATE TABLE refill_slots(id TEXT PRIMARY KEY,cancelled_appointment_id TEXT NOT NULL UNIQUE REFERENCES appointments(id),start_utc TEXT NOT NULL,end_utc TEXT NOT NULL,location TEXT NULL,service_type TEXT NOT NULL,is_open INTEGER NOT NULL,filled_appointment_id TEXT NULL REFERENCES appointments(id),created_utc TEXT NOT NULL);CREATE INDEX ix_refill_slots_open ON refill_slots(is_open,start_utc);
            CREATE TABLE appointment_offers(id TEXT PRIMARY KEY,slot_id TEXT NOT NULL REFERENCES refill_slots(id),waiting_list_entry_id TEXT NOT NULL REFERENCES waiting_list_entries(id),customer_id TEXT NOT NULL REFERENCES customer_accounts(id),state TEXT NOT NULL,sequence_number INTEGER NOT NULL,activated_utc TEXT NULL,expires_utc TEXT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);CREATE UNIQUE INDEX ux_one_active_offer_per_slot ON appointment_offers(slot_id) WHERE state='Active';CREATE INDEX ix_offers_expiry ON appointment_offers(state,expires_utc);
            CREATE TABLE appointment_offer_history(id TEXT PRIMARY KEY,offer_id TEXT NOT NULL REFERENCES appointment_offers(id),occurred_utc TEXT NOT NULL,old_state TEXT NULL,new_state TEXT NOT NULL,outcome_code TEXT NOT NULL);
            CREATE TABLE prepared_communication_intents(id TEXT PRIMARY KEY,kind TEXT NOT NULL,customer_id TEXT NULL,appointment_id TEXT NULL,offer_id TEXT NULL,prepared_text TEXT NOT NULL,state TEXT NOT NULL,created_utc TEXT NOT NULL);CREATE INDEX ix_communication_intents_ready ON prepared_communication_intents(state,kind,created_utc);
            """),
        new(5, """
            CREATE TABLE document_settings(id INTEGER PRIMARY KEY CHECK(id=1),legal_name TEXT NOT NULL,trading_name TEXT NULL,business_structure TEXT NOT NULL,invoice_address TEXT NOT NULL,registered_office TEXT NULL,company_number TEXT NULL,email TEXT NULL,telephone TEXT NULL,vat_registered INTEGER NOT NULL,vat_number TEXT NULL,payment_terms_days INTEGER NOT NULL,quote_validity_days INTEGER NOT NULL,invoice_prefix TEXT NOT NULL,quote_prefix TEXT NOT NULL,credit_prefix TEXT NOT NULL,payment_instructions TEXT NULL,footer TEXT NULL,logo_attachment_id TEXT NULL,updated_utc TEXT NOT NULL);
            CREATE TABLE document_sequences(kind TEXT PRIMARY KEY,prefix TEXT NOT NULL,next_value INTEGER NOT NULL CHECK(next_value>0));
            INSERT INTO document_sequences VALUES('Quote','Q-',1),('Invoice','INV-',1),('CreditNote','CN-',1);
            CREATE TABLE quotes(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),job_id TEXT NULL REFERENCES jobs(id),prior_quote_id TEXT NULL REFERENCES quotes(id),number TEXT NULL UNIQUE,title TEXT NOT NULL,created_date TEXT NOT NULL,issue_date TEXT NULL,expiry_date TEXT NOT NULL,follow_up_on TEXT NULL,status TEXT NOT NULL,revision INTEGER NOT NULL DEFAULT 1,lines_json TEXT NOT NULL,notes TEXT NULL,terms TEXT NULL,net_cents INTEGER NOT NULL,vat_cents INTEGER NOT NULL,gross_cents INTEGER NOT NULL,snapshot_json TEXT NULL,pdf_attachment_id TEXT NULL,pdf_sha256 TEXT NULL,decision_utc TEXT NULL,decision_source TEXT NULL,decision_note TEXT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE INDEX ix_quotes_customer ON quotes(customer_id,created_date DESC);CREATE INDEX ix_quotes_status ON quotes(status,expiry_date,follow_up_on);CREATE INDEX ix_quotes_job ON quotes(job_id);
            CREATE TABLE invoices(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),job_id TEXT NULL REFERENCES jobs(id),source_quote_id TEXT NULL REFERENCES quotes(id),number TEXT NULL UNIQUE,invoice_date TEXT NOT NULL,supply_date TEXT NOT NULL,due_date TEXT NOT NULL,status TEXT NOT NULL,lines_json TEXT NOT NULL,reference TEXT NULL,notes TEXT NULL,net_cents INTEGER NOT NULL,vat_cents INTEGER NOT NULL,gross_cents INTEGER NOT NULL,snapshot_json TEXT NULL,pdf_attachment_id TEXT NULL,pdf_sha256 TEXT NULL,issued_utc TEXT NULL,sent_utc TEXT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE INDEX ix_invoices_customer ON invoices(customer_id,invoice_date DESC);CREATE INDEX ix_invoices_status_due ON invoices(status,due_date);CREATE INDEX ix_invoices_job ON invoices(job_id);CREATE INDEX ix_invoices_quote ON invoices(source_quote_id);
            CREATE TABLE invoice_payments(id TEXT PRIMARY KEY,invoice_id TEXT NOT NULL REFERENCES invoices(id),amount_cents INTEGER NOT NULL,date TEXT NOT NULL,method TEXT NOT NULL,reference TEXT NULL,note TEXT NULL,is_reversal INTEGER NOT NULL DEFAULT 0,reverses_payment_id TEXT NULL REFERENCES invoice_payments(id),created_utc TEXT NOT NULL);CREATE INDEX ix_invoice_payments_invoice ON invoice_payments(invoice_id,created_utc);
            CREATE TABLE credit_notes(id TEXT PRIMARY KEY,invoice_id TEXT NOT NULL REFERENCES invoices(id),number TEXT NOT NULL UNIQUE,issue_date TEXT NOT NULL,reason TEXT NOT NULL,amount_cents INTEGER NOT NULL,snapshot_json TEXT NOT NULL,pdf_attachment_id TEXT NOT NULL,pdf_sha256 TEXT NOT NULL,created_utc TEXT NOT NULL);CREATE INDEX ix_credit_notes_invoice ON credit_notes(invoice_id,issue_date);
            CREATE TABLE document_files(id TEXT PRIMARY KEY,kind TEXT NOT NULL,document_id TEXT NOT NULL,attachment_id TEXT NOT NULL,sha256 TEXT NOT NULL,snapshot_version INTEGER NOT NULL,render_version INTEGER NOT NULL,generated_utc TEXT NOT NULL);CREATE INDEX ix_document_files_document ON document_files(kind,document_id);
            """),
        new(6, """
            CREATE TABLE money_records(id TEXT PRIMARY KEY,date TEXT NOT NULL,direction TEXT NOT NULL,amount_cents INTEGER NOT NULL,category TEXT NOT NULL,description TEXT NOT NULL,party TEXT NULL,job_id TEXT NULL REFERENCES jobs(id),customer_id TEXT NULL REFERENCES customer_accounts(id),invoice_id TEXT NULL REFERENCES invoices(id),payment_id TEXT NULL REFERENCES invoice_payments(id),receipt_id TEXT NULL,bank_row_id TEXT NULL,vat_cents INTEGER NOT NULL DEFAULT 0,source TEXT NOT NULL,state TEXT NOT NULL,reverses_record_id TEXT NULL REFERENCES money_records(id),reference TEXT NULL,note TEXT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE UNIQUE INDEX ux_money_payment ON money_records(payment_id) WHERE payment_id IS NOT NULL;CREATE UNIQUE INDEX ux_money_receipt ON money_records(receipt_id) WHERE receipt_id IS NOT NULL;CREATE UNIQUE INDEX ux_money_bank ON money_records(bank_row_id) WHERE bank_row_id IS NOT NULL;CREATE INDEX ix_money_period ON money_records(state,direction,date);CREATE INDEX ix_money_job ON money_records(job_id,state,date);
            CREATE TABLE money_record_history(id TEXT PRIMARY KEY,money_record_id TEXT NOT NULL REFERENCES money_records(id),occurred_utc TEXT NOT NULL,event_type TEXT NOT NULL,reason_code TEXT NOT NULL);
            CREATE TABLE receipt_documents(id TEXT PRIMARY KEY,attachment_id TEXT NOT NULL,file_name TEXT NOT NULL,sha256 TEXT NOT NULL,state TEXT NOT NULL,duplicate_state TEXT NOT NULL,supplier TEXT NULL,receipt_date TEXT NULL,total_cents INTEGER NULL,vat_cents INTEGER NULL,category TEXT NULL,job_id TEXT NULL REFERENCES jobs(id),quality TEXT NOT NULL,extraction_version INTEGER NOT NULL DEFAULT 0,imported_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);CREATE INDEX ix_receipts_state ON receipt_documents(state,imported_utc);CREATE INDEX ix_receipts_hash ON receipt_documents(sha256);
            CREATE TABLE receipt_extraction_fields(id TEXT PRIMARY KEY,receipt_id TEXT NOT NULL REFERENCES receipt_documents(id),field_name TEXT NOT NULL,suggested_value TEXT NULL,quality TEXT NOT NULL,evidence_hash TEXT NULL,extraction_version INTEGER NOT NULL);
            CREATE TABLE bank_import_batches(id TEXT PRIMARY KEY,source_label TEXT NOT NULL,source_sha256 TEXT NOT NULL,started_utc TEXT NOT NULL,completed_utc TEXT NULL,status TEXT NOT NULL,rows_read INTEGER NOT NULL DEFAULT 0,rows_imported INTEGER NOT NULL DEFAULT 0,rows_duplicate INTEGER NOT NULL DEFAULT 0);CREATE INDEX ix_bank_batches_hash ON bank_import_batches(source_sha256);
            CREATE TABLE bank_import_rows(id TEXT PRIMARY KEY,batch_id TEXT NOT NULL REFERENCES bank_import_batches(id),row_number INTEGER NOT NULL,date TEXT NOT NULL,description TEXT NOT NULL,amount_cents INTEGER NOT NULL,direction TEXT NOT NULL,reference TEXT NULL,fingerprint TEXT NOT NULL,state TEXT NOT NULL,matched_money_record_id TEXT NULL REFERENCES money_records(id),created_utc TEXT NOT NULL,UNIQUE(fingerprint));CREATE INDEX ix_bank_rows_state ON bank_import_rows(state,date);
            CREATE TABLE vat_adjustments(id TEXT PRIMARY KEY,date TEXT NOT NULL,amount_cents INTEGER NOT NULL,direction TEXT NOT NULL,reason TEXT NOT NULL,source TEXT NOT NULL,created_utc TEXT NOT NULL);
            CREATE TABLE manual_accountant_notes(id TEXT PRIMARY KEY,date TEXT NOT NULL,title TEXT NOT NULL,amount_cents INTEGER NULL,note TEXT NOT NULL,source TEXT NOT NULL,created_utc TEXT NOT NULL);
            """),
        new(7, """
            CREATE TABLE bank_import_mappings(id TEXT PRIMARY KEY,batch_id TEXT NOT NULL REFERENCES bank_import_batches(id),source_column TEXT NOT NULL,office_field TEXT NOT NULL,sample_value TEXT NULL);
            CREATE TABLE bank_match_suggestions(id TEXT PRIMARY KEY,bank_row_id TEXT NOT NULL REFERENCES bank_import_rows(id),money_record_id TEXT NOT NULL REFERENCES money_records(id),score INTEGER NOT NULL,confidence TEXT NOT NULL,reason_codes TEXT NOT NULL,created_utc TEXT NOT NULL,UNIQUE(bank_row_id,money_record_id));
            CREATE INDEX ix_bank_suggestions_review ON bank_match_suggestions(bank_row_id,score DESC);
            CREATE INDEX ix_money_match_lookup ON money_records(state,direction,amount_cents,date);
            CREATE INDEX ix_money_customer_activity ON money_records(customer_id,state,date DESC);
            """),
        new(8, """
            ALTER TABLE receipt_documents ADD COLUMN receipt_reference TEXT NULL;
            CREATE TABLE receipt_sequence(id INTEGER PRIMARY KEY CHECK(id=1),next_value INTEGER NOT NULL CHECK(next_value>0));
            INSERT INTO receipt_sequence VALUES(1,1);
            WITH numbered AS (SELECT id,ROW_NUMBER() OVER(ORDER BY imported_utc,id) AS n FROM receipt_documents WHERE state='Confirmed') UPDATE receipt_documents SET receipt_reference=(SELECT printf('R%06d',n) FROM numbered WHERE numbered.id=receipt_documents.id) WHERE id IN(SELECT id FROM numbered);
            UPDATE receipt_sequence SET next_value=1+(SELECT COUNT(*) FROM receipt_documents WHERE receipt_reference IS NOT NULL);
            CREATE UNIQUE INDEX ux_receipt_reference ON receipt_documents(receipt_reference) WHERE receipt_reference IS NOT NULL;
            """),
        new(9, "CREATE TABLE receipt_correction_history(id TEXT PRIMARY KEY,receipt_id TEXT NOT NULL REFERENCES receipt_documents(id),supplier TEXT NULL,receipt_date TEXT NULL,total_cents INTEGER NULL,vat_cents INTEGER NULL,category TEXT NULL,job_id TEXT NULL,corrected_utc TEXT NOT NULL);"),
        new(10, """
            CREATE TABLE mailbox_configuration(id TEXT PRIMARY KEY,provider TEXT NOT NULL,mode TEXT NOT NULL,email_address TEXT NOT NULL,display_name TEXT NOT NULL,incoming_server TEXT NOT NULL,incoming_port INTEGER NOT NULL,incoming_security TEXT NOT NULL,outgoing_server TEXT NOT NULL,outgoing_port INTEGER NOT NULL,outgoing_security TEXT NOT NULL,username TEXT NOT NULL,connected INTEGER NOT NULL,last_successful_send TEXT NULL,last_reply_check TEXT NULL,connection_status TEXT NOT NULL,automation_mode TEXT NOT NULL,signature_phone TEXT NULL,signature_website TEXT NULL,signature_text TEXT NULL,updated_utc TEXT NOT NULL);
            CREATE TABLE mailbox_sync_state(mailbox_id TEXT PRIMARY KEY REFERENCES mailbox_configuration(id),uid_validity INTEGER NOT NULL DEFAULT 0,last_uid INTEGER NOT NULL DEFAULT 0,last_checked_utc TEXT NULL);
            CREATE TABLE communication_threads(id TEXT PRIMARY KEY,customer_id TEXT NULL REFERENCES customer_accounts(id),appointment_id TEXT NULL REFERENCES appointments(id),offer_id TEXT NULL REFERENCES appointment_offers(id),invoice_id TEXT NULL REFERENCES invoices(id),quote_id TEXT NULL REFERENCES quotes(id),created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE TABLE communication_intents(id TEXT PRIMARY KEY,intent_type TEXT NOT NULL,purpose TEXT NOT NULL,related_entity_id TEXT NULL,idempotency_key TEXT NOT NULL,state TEXT NOT NULL,due_utc TEXT NULL,created_utc TEXT NOT NULL,UNIQUE(idempotency_key));
            CREATE TABLE outgoing_messages(id TEXT PRIMARY KEY,thread_id TEXT NULL REFERENCES communication_threads(id),intent_id TEXT NULL REFERENCES communication_intents(id),message_type TEXT NOT NULL,purpose TEXT NOT NULL,channel TEXT NOT NULL,to_encrypted TEXT NOT NULL,subject_encrypted TEXT NOT NULL,body_encrypted TEXT NOT NULL,state TEXT NOT NULL,idempotency_key TEXT NULL UNIQUE,customer_id TEXT NULL REFERENCES customer_accounts(id),appointment_id TEXT NULL REFERENCES appointments(id),offer_id TEXT NULL REFERENCES appointment_offers(id),invoice_id TEXT NULL REFERENCES invoices(id),quote_id TEXT NULL REFERENCES quotes(id),due_utc TEXT NULL,created_utc TEXT NOT NULL,sent_utc TEXT NULL,failure_reason TEXT NULL,provider_message_id TEXT NULL,template_version_id TEXT NULL);
            CREATE INDEX ix_outgoing_work ON outgoing_messages(state,due_utc,created_utc);CREATE INDEX ix_outgoing_customer ON outgoing_messages(customer_id,created_utc DESC);
            CREATE TABLE outgoing_attempts(id TEXT PRIMARY KEY,message_id TEXT NOT NULL REFERENCES outgoing_messages(id),started_utc TEXT NOT NULL,finished_utc TEXT NULL,outcome TEXT NOT NULL,reason_code TEXT NULL);
            CREATE TABLE incoming_messages(id TEXT PRIMARY KEY,thread_id TEXT NULL REFERENCES communication_threads(id),provider_message_id TEXT NOT NULL UNIQUE,in_reply_to TEXT NULL,references_header TEXT NULL,from_encrypted TEXT NOT NULL,subject_encrypted TEXT NOT NULL,body_encrypted TEXT NULL,received_utc TEXT NOT NULL,state TEXT NOT NULL,mailbox_uid INTEGER NULL);
            CREATE TABLE message_attachments(id TEXT PRIMARY KEY,message_id TEXT NOT NULL REFERENCES outgoing_messages(id),attachment_id TEXT NULL,file_name_encrypted TEXT NOT NULL,kind TEXT NOT NULL);
            CREATE TABLE template_definitions(id TEXT PRIMARY KEY,name TEXT NOT NULL,communication_type TEXT NOT NULL,enabled INTEGER NOT NULL,current_version INTEGER NOT NULL);
            CREATE TABLE template_versions(id TEXT PRIMARY KEY,template_id TEXT NOT NULL REFERENCES template_definitions(id),version INTEGER NOT NULL,subject_encrypted TEXT NOT NULL,body_encrypted TEXT NOT NULL,created_utc TEXT NOT NULL,UNIQUE(template_id,version));
            INSERT INTO template_definitions VALUES('70000000-0000-0000-0000-000000000001','Appointment reminder','AppointmentReminder',1,1),('70000000-0000-0000-0000-000000000002','Waitlist slot offer','WaitlistSlotOffer',1,1),('70000000-0000-0000-0000-000000000003','Invoice delivery','InvoiceDelivery',1,1),('70000000-0000-0000-0000-000000000004','Overdue invoice reminder','InvoiceOverdueReminder',1,1);
            INSERT INTO template_versions VALUES('71000000-0000-0000-0000-000000000001','70000000-0000-0000-0000-000000000001',1,'Appointment reminder','Hi {CustomerName},\n\nJust a reminder that your appointment with {BusinessName} is on {AppointmentDate} at {AppointmentTime}.\n\nThanks,\n{BusinessName}',CURRENT_TIMESTAMP),('71000000-0000-0000-0000-000000000002','70000000-0000-0000-0000-000000000002',1,'An appointment is available','Hi {CustomerName},\n\nAn appointment has become available on {AppointmentDate} at {AppointmentTime}. If you would like it, please reply YES.\n\nThanks,\n{BusinessName}',CURRENT_TIMESTAMP),('71000000-0000-0000-0000-000000000003','70000000-0000-0000-0000-000000000003',1,'Invoice {InvoiceNumber}','Hi {CustomerName},\n\nPlease find invoice {InvoiceNumber} attached.\n\nThanks,\n{BusinessName}',CURRENT_TIMESTAMP),('71000000-0000-0000-0000-000000000004','70000000-0000-0000-0000-000000000004',1,'Invoice {InvoiceNumber} reminder','Hi {CustomerName},\n\nThis is a reminder that {AmountOutstanding} remains outstanding on invoice {InvoiceNumber}.\n\nThanks,\n{BusinessName}',CURRENT_TIMESTAMP);
            UPDATE template_versions SET body_encrypted=replace(body_encrypted,'\n',char(10));
            CREATE TABLE communication_preferences(customer_id TEXT PRIMARY KEY REFERENCES customer_accounts(id),marketing_suppressed INTEGER NOT NULL DEFAULT 1,email_blocked INTEGER NOT NULL DEFAULT 0,administrative_email_allowed INTEGER NOT NULL DEFAULT 1,updated_utc TEXT NOT NULL);
            CREATE TABLE delivery_state(message_id TEXT PRIMARY KEY REFERENCES outgoing_messages(id),state TEXT NOT NULL,updated_utc TEXT NOT NULL,detail_code TEXT NULL);
            """),
        new(11, """
            CREATE TABLE main_brain_settings(id INTEGER PRIMARY KEY CHECK(id=1),automation_level TEXT NOT NULL,updated_utc TEXT NOT NULL);
            INSERT INTO main_brain_settings VALUES(1,'AskMeFirst',CURRENT_TIMESTAMP);
            CREATE TABLE attention_snoozes(logical_key TEXT PRIMARY KEY,snoozed_until_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE INDEX ix_attention_snoozes_until ON attention_snoozes(snoozed_until_utc);
            """),
        new(12, """
            CREATE TABLE customer_credit_movements(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),amount_cents INTEGER NOT NULL,date TEXT NOT NULL,kind TEXT NOT NULL,source TEXT NOT NULL,state TEXT NOT NULL,invoice_id TEXT NULL REFERENCES invoices(id),credit_note_id TEXT NULL REFERENCES credit_notes(id),refund_id TEXT NULL,reason TEXT NULL,reverses_movement_id TEXT NULL REFERENCES customer_credit_movements(id),created_utc TEXT NOT NULL);
            CREATE INDEX ix_customer_credit_customer ON customer_credit_movements(customer_id,date,id);
            CREATE INDEX ix_customer_credit_invoice ON customer_credit_movements(invoice_id,kind);
            CREATE TABLE refunds(id TEXT PRIMARY KEY,reference TEXT NOT NULL UNIQUE,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),amount_cents INTEGER NOT NULL,date TEXT NOT NULL,payment_method TEXT NOT NULL,reason TEXT NOT NULL,source TEXT NOT NULL,state TEXT NOT NULL,invoice_id TEXT NULL REFERENCES invoices(id),credit_note_id TEXT NULL REFERENCES credit_notes(id),corrects_refund_id TEXT NULL REFERENCES refunds(id),created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE INDEX ix_refunds_customer ON refunds(customer_id,date DESC);
            INSERT INTO document_sequences(kind,prefix,next_value) VALUES('Refund','RF',1);
            CREATE TABLE payment_schedule_items(id TEXT PRIMARY KEY,invoice_id TEXT NOT NULL REFERENCES invoices(id),sequence INTEGER NOT NULL,amount_cents INTEGER NOT NULL,expected_date TEXT NOT NULL,note TEXT NULL,state TEXT NOT NULL DEFAULT 'Current',created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL,UNIQUE(invoice_id,sequence));
            CREATE INDEX ix_payment_schedule_invoice ON payment_schedule_items(invoice_id,state,sequence);
            CREATE INDEX ix_payment_schedule_due ON payment_schedule_items(state,expected_date);
            CREATE TABLE payment_schedule_allocations(id TEXT PRIMARY KEY,schedule_item_id TEXT NOT NULL REFERENCES payment_schedule_items(id),payment_id TEXT NULL REFERENCES invoice_payments(id),credit_movement_id TEXT NULL REFERENCES customer_credit_movements(id),amount_cents INTEGER NOT NULL,created_utc TEXT NOT NULL,CHECK((payment_id IS NULL)<>(credit_movement_id IS NULL)));
            CREATE INDEX ix_schedule_alloc_item ON payment_schedule_allocations(schedule_item_id);
            CREATE TABLE payment_schedule_reviews(invoice_id TEXT PRIMARY KEY REFERENCES invoices(id),needs_review INTEGER NOT NULL,reason_code TEXT NULL,updated_utc TEXT NOT NULL);
            """),
        new(13, """
            CREATE TABLE addon_installations(addon_id TEXT PRIMARY KEY,installed_version TEXT NOT NULL,enabled INTEGER NOT NULL,lifecycle_state TEXT NOT NULL,safe_error_code TEXT NULL,installed_utc TEXT NOT NULL,updated_utc TEXT NOT NULL);
            CREATE TABLE addon_schema_migrations(addon_id TEXT NOT NULL,version INTEGER NOT NULL,applied_utc TEXT NOT NULL,PRIMARY KEY(addon_id,version));
            CREATE TABLE addon_settings(addon_id TEXT NOT NULL,setting_key TEXT NOT NULL,value_encrypted TEXT NOT NULL,updated_utc TEXT NOT NULL,PRIMARY KEY(addon_id,setting_key));
            """),
        new(14, """
            CREATE TABLE business_vocabulary(category TEXT NOT NULL,normalized_value TEXT NOT NULL,display_value TEXT NOT NULL,created_utc TEXT NOT NULL,last_used_utc TEXT NOT NULL,PRIMARY KEY(category,normalized_value));
            CREATE INDEX ix_business_vocabulary_recent ON business_vocabulary(category,last_used_utc DESC);
            """),
        new(15, """
            CREATE TABLE email_delivery_settings(id INTEGER PRIMARY KEY CHECK(id=1),mode TEXT NOT NULL,updated_utc TEXT NOT NULL);
            INSERT INTO email_delivery_settings VALUES(1,'NormalEmail',CURRENT_TIMESTAMP);
            CREATE TABLE prepared_email_temp(message_id TEXT PRIMARY KEY REFERENCES outgoing_messages(id),directory_token TEXT NOT NULL UNIQUE,created_utc TEXT NOT NULL,last_materialised_utc TEXT NULL);
            CREATE TABLE document_numbering_config(kind TEXT PRIMARY KEY,prefix TEXT NOT NULL,suffix TEXT NOT NULL,next_value INTEGER NOT NULL CHECK(next_value>0),padding INTEGER NOT NULL CHECK(padding BETWEEN 1 AND 18),manual INTEGER NOT NULL DEFAULT 0,updated_utc TEXT NOT NULL);
            INSERT INTO document_numbering_config SELECT kind,prefix,'',next_value,6,0,CURRENT_TIMESTAMP FROM document_sequences WHERE kind IN('Quote','Invoice','CreditNote');
            CREATE TABLE business_import_batches(id TEXT PRIMARY KEY,record_type TEXT NOT NULL,source_name TEXT NOT NULL,source_sha256 TEXT NOT NULL,started_utc TEXT NOT NULL,completed_utc TEXT NULL,status TEXT NOT NULL,rows_read INTEGER NOT NULL DEFAULT 0,records_imported INTEGER NOT NULL DEFAULT 0,rows_skipped INTEGER NOT NULL DEFAULT 0,rows_needing_review INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE business_import_provenance(id TEXT PRIMARY KEY,batch_id TEXT NOT NULL REFERENCES business_import_batches(id),record_type TEXT NOT NULL,record_id TEXT NULL,source_row INTEGER NOT NULL,original_number TEXT NULL,result TEXT NOT NULL,created_utc TEXT NOT NULL,UNIQUE(batch_id,source_row));
            CREATE TABLE imported_opening_settlements(invoice_id TEXT PRIMARY KEY REFERENCES invoices(id),amount_cents INTEGER NOT NULL CHECK(amount_cents>=0),source_batch_id TEXT NOT NULL REFERENCES business_import_batches(id),created_utc TEXT NOT NULL);
            CREATE TABLE imported_credit_notes(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),invoice_id TEXT NULL REFERENCES invoices(id),number TEXT NOT NULL UNIQUE,issue_date TEXT NOT NULL,amount_cents INTEGER NOT NULL,vat_cents INTEGER NOT NULL DEFAULT 0,reason TEXT NULL,source_batch_id TEXT NOT NULL REFERENCES business_import_batches(id),original_attachment_id TEXT NULL,created_utc TEXT NOT NULL);
            """),
        new(16, "UPDATE appointments SET confirmation_status='NotRequired' WHERE confirmation_status='NotRequested';"),
        new(17, "CREATE TABLE smart_import_documents(id TEXT PRIMARY KEY,source_sha256 TEXT NOT NULL UNIQUE,file_name TEXT NOT NULL,attachment_id TEXT NOT NULL,imported_utc TEXT NOT NULL,document_kind TEXT NOT NULL,customer_id TEXT NOT NULL REFERENCES customer_accounts(id),invoice_id TEXT NULL REFERENCES invoices(id),review_json TEXT NOT NULL);\nCREATE INDEX ix_smart_import_invoice ON smart_import_documents(invoice_id);")
    ];
}
