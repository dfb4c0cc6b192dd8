<%@ Page Title="Lewis Stores Vacancy" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.lewis_stores_vacancy" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Lewis Stores Vacancy</h1>
</asp:Content>
